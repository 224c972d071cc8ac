/*
 * Renders MediaPlayerWebpart against the content.xml that the SharePoint classes read, and checks
 * the HTML it writes: an item's template filled with the part's settings, a custom query choosing
 * the item, the fallback to Videourl, and the message each setup mistake shows. Each test builds
 * its part through Player, which picks a list item by its Title and takes the template from that
 * item's Code field.
 */
using System;
using System.IO;
using System.Web.UI;
using JalmeVo;
using Xunit;

public class MediaPlayerWebpartTests
{
    public MediaPlayerWebpartTests()
    {
        // Set in the constructor, which xUnit runs again for every test, so each SPSite the part
        // opens loads content.xml from the test output folder.
        Environment.SetEnvironmentVariable("SHAREPOINT_CONTENT", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content.xml"));
    }

    private static string Render(MediaPlayerWebpart webPart)
    {
        var output = new StringWriter();
        webPart.RenderControl(new HtmlTextWriter(output));
        return output.ToString();
    }

    private static MediaPlayerWebpart Player(string listurl = "http://localhost/Lists/Players", string name = "Video", string mediaurl = "/m.mp4")
    {
        return new MediaPlayerWebpart { Listurl = listurl, Listnamefield = "Title", Listnamefieldval = name, Listnamevalfield = "Code", Mediaurl = mediaurl };
    }

    [Fact]
    public void FillsTheTemplateOfTheNamedItemBetweenTheTexts()
    {
        MediaPlayerWebpart webPart = Player("http://localhost/team/Lists/Players", "Full");
        webPart.Pwidth = "10";
        webPart.Ptitle = "A<B";
        webPart.Desc = "x & \"y\"";
        webPart.Autoplay = true;
        webPart.Textabove = "<b>";
        webPart.Textbelow = "</b>";

        // Ptitle and Desc appear HTML-encoded, while Textabove and Textbelow are written as given
        // around the filled template.
        Assert.Equal("<b>/m.mp4|10|2|A&lt;B|x &amp; &quot;y&quot;|true</b>", Render(webPart));
    }

    [Fact]
    public void CustomQueryPicksTheItemWhenNoNameIsGiven()
    {
        // With both the name field and its value empty, the query set below chooses the item
        // instead, here the one whose Kind is audio.
        MediaPlayerWebpart webPart = Player(name: "");
        webPart.Listnamefield = "";
        webPart.Query = "<Where><Eq><FieldRef Name='Kind' /><Value Type='Text'>audio</Value></Eq></Where>";

        Assert.Equal("<audio src=\"/m.mp4\">", Render(webPart));
    }

    [Fact]
    public void PlaysTheLegacyVideoUrlWhenTheMediaUrlIsEmpty()
    {
        MediaPlayerWebpart webPart = Player();
        webPart.Videourl = "/old.mp4";
        // Mediaurl is emptied so that the expected output can come only from Videourl.
        webPart.Mediaurl = "";

        Assert.Equal("<video src=\"/old.mp4\">", Render(webPart));
    }

    [Theory]
    [InlineData("", "Video", "/m.mp4", "ERROR: No list specified!")]
    [InlineData("http://nohost/Lists/Players", "Video", "/m.mp4", "ERROR: Site does not exist!")]
    [InlineData("http://localhost/team", "Video", "/m.mp4", "ERROR: Invalid list URL!")]
    [InlineData("http://localhost/Lists/Missing", "Video", "/m.mp4", "ERROR: Invalid list URL!")]
    [InlineData("http://localhost/Lists/Players", "Missing", "/m.mp4", "ERROR in Query!")]
    [InlineData("http://localhost/Lists/Players", "Video", "", "Open the tool pane</a>")]
    public void SetupMistakesShowTheirMessage(string listurl, string name, string mediaurl, string message)
    {
        // Contains rather than Equal, so only the message has to appear somewhere in the rendered
        // HTML.
        Assert.Contains(message, Render(Player(listurl, name, mediaurl)));
    }

    [Theory]
    [InlineData("http://localhost/team/Lists/Players", true)]
    [InlineData("http://nohost/Lists/Players", false)]
    public void CheckSPSiteTellsWhetherTheSiteExists(string url, bool exists)
    {
        // CheckSPSite is static and takes only the URL; for nohost the SPSite constructor finds no
        // matching Site and throws.
        Assert.Equal(exists, MediaPlayerWebpart.CheckSPSite(url));
    }
}
