/*
 * Renders a SharePoint web part that fetches an HTML template from one item of a configured list
 * and fills its placeholders with the player settings from the tool pane. RenderWebPart first
 * checks the list URL with CheckSPSite, then splits it into site, web and list name, and opens
 * that web. It queries the list with a CAML filter and reads the template from one column of the
 * first returned item. Every failure writes a red error message and stops. On success the filled
 * template is written between the Textabove and Textbelow HTML.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Text.RegularExpressions;
using System.Collections.Specialized; 

namespace JalmeVo
{
    /// <summary>
    /// Each public field below backs one personalizable property, and RenderWebPart reads the
    /// fields directly rather than going through the properties.
    /// </summary>
    [DefaultProperty("Text"), 
    ToolboxData("<{0}:ServerControl1 runat=server></{0}:ServerControl1>")]
    public class MediaPlayerWebpart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Holds the markup that RenderWebPart writes; the success path appends to it, so it starts
        /// out empty.
        /// </summary>
        public string outputval = "";
        public string listurl = "";
        /// <summary>
        /// Default CAML filter, used unchanged only when both Listnamefield and Listnamefieldval
        /// are empty; the 'listnamefield' and 'listnamefieldval' inside it are literal text and are
        /// never substituted.
        /// </summary>
        public string query = "<Where><Eq><FieldRef Name='listnamefield' /><Value Type='Text'>listnamefieldval</Value></Eq></Where>";
        public string listnamefield = "";
        public string listnamevalfield = "";
        public string listnamefieldval = "";
        public string videourl = "";
        public string mediaurl = "";
        public string ptitle = "";
        public string desc = "";
        public string pwidth = "";
        public string pheight = "";
        public bool autoplay = false;
        public string valuetype = "Text";
        public string textabove = "";     
        public string textbelow = "";

        /// <summary>
        /// The properties marked WebBrowsable(false) do not appear in the tool pane but are still
        /// stored per user through Personalizable(true).
        /// </summary>
        [WebBrowsable(false),
        Personalizable(true),
        Category("Settings"),
        Description("Please enter the path of the list that contains the HTML code (e.g. 'http://www.contoso.com/teamsite/Lists/Listname')."),
        WebDisplayName("List URL")]
        public string Listurl
        {
            get
            {
                return this.listurl;
            }
            set
            {
                this.listurl = value;
            }
        }

        [WebBrowsable(false),
        Personalizable(true),
        Category("Settings"),
        Description("Please enter the name of the 'Name' field."),
        WebDisplayName("List name field")]
        public string Listnamefield 
        {
            get
            {
                return this.listnamefield;
            }
            set
            {
                this.listnamefield = value;
            }
        }

        [WebBrowsable(false),
        Personalizable(true),
        Category("Settings"),
        Description("Please enter the name of the 'Value' field."),
        WebDisplayName("List name value")]
        public string Listnamevalfield
        {
            get
            {
                return this.listnamevalfield;
            }
            set
            {
                this.listnamevalfield = value;
            }
        }

        [WebBrowsable(false),
        Personalizable(true),
        Category("Settings"),
        Description("Please enter the value of the 'Name' field."),
        WebDisplayName("List name field value")]
        public string Listnamefieldval
        {
            get
            {
                return this.listnamefieldval;
            }
            set
            {
                this.listnamefieldval = value;
            }
        }

        [WebBrowsable(false),
        Personalizable(true),
        Category("Player Settings"),
        Description("Please enter the relative path of your video."),
        WebDisplayName("Video URL")]
        public string Videourl
        {
            get
            {
                return this.videourl;
            }
            set
            {
                this.videourl = value;
            }
        }

        /// <summary>
        /// Mediaurl takes over the older Videourl value: every get and set leaves videourl empty,
        /// so a saved Videourl moves into mediaurl the first time this property is used.
        /// </summary>
        [WebBrowsable(true),
        Personalizable(true),
        Category("Player Settings"),
        Description("Please enter the relative path of your media."),
        WebDisplayName("Media URL")]
        public string Mediaurl
        {
            get
            {
                // An empty mediaurl is filled from videourl, so a part that only had Videourl set
                // returns that value here.
                if (this.mediaurl == "")
                {
                    this.mediaurl = this.videourl;
                    this.videourl = "";
                    return this.mediaurl;
                }
                else
                {
                    this.videourl = "";
                    return this.mediaurl;
                }
            }
            set
            {
                // Assigning an empty string keeps any pending videourl value instead of clearing
                // the media URL.
                if (value == "")
                {
                    this.mediaurl = this.videourl;
                }
                else
                {
                    this.mediaurl = value;
                }
                this.videourl = "";
            }
        }

        [WebBrowsable(true),
        Personalizable(true),
        Category("Title & Description"),
        Description("Please enter a title for the media."),
        WebDisplayName("Title")]
        public string Ptitle
        {
            get
            {
                return this.ptitle;
            }
            set
            {
                this.ptitle = value;
            }
        }


        [WebBrowsable(true),
        Personalizable(true),
        Category("Title & Description"),
        Description("Please enter a description for the media."),
        WebDisplayName("Description")]
        public string Desc
        {
            get
            {
                return this.desc;
            }
            set
            {
                this.desc = value;
            }
        }

        [WebBrowsable(true),
        Personalizable(true),
        Category("Player Settings"),
        Description("Please enter the width of the media player in pixel."),
        WebDisplayName("Width (px, optional)")]
        public string Pwidth
        {
            get
            {
                return this.pwidth;
            }
            set
            {
                this.pwidth = value;
            }
        }

        [WebBrowsable(true),
        Personalizable(true),
        Category("Player Settings"),
        Description("Please enter the height of the video player in pixel."),
        WebDisplayName("Height (px, optional)")]
        public string Pheight
        {
            get
            {
                return this.pheight;
            }
            set
            {
                this.pheight = value;
            }
        }

        [WebBrowsable(true),
        Personalizable(true),
        Category("Player Settings"),
        Description("Tick this box, if you wish to play the media automatically."),
        WebDisplayName("Play automatically")]
        public bool Autoplay
        {
            get
            {
                return this.autoplay;
            }
            set
            {
                this.autoplay = value;
            }
        }

        [WebBrowsable(false),
        Personalizable(true),
        Category("Settings"),
        Description("Please enter the type of the value column (e.g. Text, string, etc)."),
        WebDisplayName("Valuetype ")]
        public string Valuetype
        {
            get
            {
                return this.valuetype;
            }
            set
            {
                this.valuetype = value;
            }
        }

        [WebBrowsable(true),
        Personalizable(true),
        Category("Advanced Settings"),
        Description("Please enter the text to be shown above the media (HTML allowed)."),
        WebDisplayName("Text to be shown above media (HTML allowed)")]
        public string Textabove
        {
            get
            {
                return this.textabove;
            }
            set
            {
                this.textabove = value;
            }
        }

        [WebBrowsable(true),
        Personalizable(true),
        Category("Advanced Settings"),
        Description("Please enter the text to be shown below the media (HTML allowed)."),
        WebDisplayName("Text to be shown below media (HTML allowed)")]
        public string Textbelow
        {
            get
            {
                return this.textbelow;
            }
            set
            {
                this.textbelow = value;
            }
        }

        /// <summary>
        /// This query is used only when no name field and no name value are configured; otherwise
        /// RenderWebPart builds its own equality filter.
        /// </summary>
        [WebBrowsable(false),
        Personalizable(true),
        Category("Advanced Settings"),
        Description(""),
        WebDisplayName("CAML Query")]
        public string Query
        {
            get
            {
                return this.query;
            }
            set
            {
                this.query = value;
            }
        }

        /// <summary>
        /// Runs the steps in a fixed order: validate the URL, open the site and web, query the
        /// list, then fill the template. Every check before template filling writes its own message
        /// and returns before the final Write.
        /// </summary>
        protected override void RenderWebPart(HtmlTextWriter output)
        {
            if (listurl == "")
            {
                outputval = "<font color=\"#FF0000\">ERROR: No list specified! Please contact your system administrator.<br /><b>List-URL Example:</b> http://www.contoso.com/teamsite/Lists/Listname</font>";
                output.Write(outputval);
                return;
            }
            else
            {
                //URL auf Gültigkeit prüfen
                if (!CheckSPSite(this.listurl))
                {
                    outputval = "<font color=\"#FF0000\">ERROR: Site does not exist!</font>";
                    output.Write(outputval);
                    return;
                }
                else
                {
                    // SPSite accepts the full list URL and opens the site collection that contains
                    // it; the using block disposes it after rendering.
                    using (SPSite oMainSite = new SPSite(this.listurl))
                    {
                        // The text of the site's ToString, with the "SPSite Url=" prefix removed,
                        // serves as the site collection's base URL, which is later cut from the
                        // list URL.
                        string MainURL = oMainSite.ToString();
                        MainURL = MainURL.Replace("SPSite Url=", "");

                        string[] split = Regex.Split(this.listurl, "/Lists/");
                        if (split.Length < 2)
                        {
                            outputval = "<font color=\"#FF0000\">ERROR: Invalid list URL! Please contact your system administrator.<br /><b>List-URL Example:</b> http://www.contoso.com/teamsite/Lists/Listname</font>";
                            output.Write(outputval);
                            return;
                        }
                        // Only the first path segment after "/Lists/" is the list name, so
                        // "Media/AllItems.aspx" gives "Media".
                        string ListName = split[1].ToString();
                        string[] split2 = Regex.Split(ListName, "/");
                        ListName = split2[0].ToString();

                        string RelativeURL = this.listurl.Replace(MainURL, "");
                        RelativeURL = RelativeURL.Replace("/Lists/"+split[1], "");

                        using (SPWeb oWeb = oMainSite.OpenWeb(RelativeURL))
                        {
                            string ssss = oWeb.ToString();
                            SPList oList = null;
                            SPQuery queryEmployee = new SPQuery();
                            // If only one of the two settings is filled, the else branch still
                            // runs and builds the filter with the other one empty.
                            if(listnamefield == ""  && listnamefieldval == "")
                            {
                                queryEmployee.Query = this.query;
                            }
                            else
                            {
                                // SecurityElement.Escape turns characters such as <, > and ' into
                                // XML entities, so the configured field name and value cannot
                                // break the CAML markup.
                                queryEmployee.Query = "<Where><Eq><FieldRef Name='"+SecurityElement.Escape(this.listnamefield)+"' /><Value Type='Text'>"+SecurityElement.Escape(this.listnamefieldval)+"</Value></Eq></Where>";
                            }
                            
                            try
                            {
                                // The list indexer throws ArgumentException when no list has that
                                // title, and that case gets the invalid URL message.
                                oList = oWeb.Lists[ListName];
                            }
                            catch (ArgumentException)
                            {
                                outputval = "<font color=\"#FF0000\">ERROR: Invalid list URL! Please contact your system administrator.<br /><b>List-URL Example:</b> http://www.contoso.com/teamsite/Lists/Listname</font>";
                                output.Write(outputval);
                                return;
                            }
                            
                            SPListItemCollection listItemCollectionTC = null;
                            string outvalue = null;
                            try
                            {
                                // Only the first returned item is used. An empty result makes the
                                // index throw, and so does a missing column or a null value. Each
                                // of these falls into the catch below.
                                listItemCollectionTC = oList.GetItems(queryEmployee);
                                outvalue = listItemCollectionTC[0][listnamevalfield].ToString();
                            }
                            catch(Exception e)
                            {
                                // The message shows the HTML-encoded CAML query and exception text
                                // so that the filter can be checked on the page.
                                outputval = "<font color=\"#FF0000\">ERROR in Query!</font>";
                                outputval += HttpUtility.HtmlEncode(queryEmployee.Query);
                                outputval += HttpUtility.HtmlEncode(e.ToString());
                                output.Write(outputval);
                                return;
                            }

                            // The check uses the mediaurl field itself, so a value still held only
                            // in videourl counts as missing until the Mediaurl property has moved
                            // it.
                            if (mediaurl == "")
                            {
                                outputval = "<a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit', this ,'" + this.ID + "');\">Open the tool pane</a> and click on <b>Player Settings</b> to specify the Video URL.";
                                output.Write(outputval);
                                return;
                            }

                            string searchval=outvalue;

                            // Matches {{$Name$}} and {{$Name$=default}}. Group 1 captures the name
                            // up to the second $, and the optional group 2 captures "=" followed
                            // by any characters except a closing brace.
                            string pattern = @"\{\{\$([^$]*)\$([=][^}}]*)?\}\}";

                            
                            // Placeholder names are looked up in this collection, whose keys are
                            // case-insensitive. All values except Autoplay are HTML-encoded before
                            // they are inserted.
                            NameValueCollection coll = new NameValueCollection();
                            coll["File"] = HttpUtility.HtmlEncode(this.mediaurl);
                            coll["Width"] = HttpUtility.HtmlEncode(this.pwidth);
                            coll["Height"] = HttpUtility.HtmlEncode(this.pheight);
                            coll["Title"] = HttpUtility.HtmlEncode(this.ptitle);
                            coll["Desc"] = HttpUtility.HtmlEncode(this.desc);
                            // Autoplay becomes "true" or "false", because bool.ToString gives
                            // "True" or "False" and is lowercased here.
                            coll["Autoplay"] = this.autoplay.ToString().ToLower();

                            // Matches are found on the original template, but the replacements
                            // edit searchval in place. Repeated placeholders therefore give
                            // repeated matches, and later Replace calls find nothing left to
                            // replace.
                            MatchCollection mc = Regex.Matches(searchval, pattern);
                            foreach (Match m in mc)
                            {
                                GroupCollection groups = m.Groups;
                                string matchedval = groups[1].ToString();
                                string defaultval = groups[2].ToString();
                                // Strips the leading "=" from group 2, so "=320" becomes the
                                // default "320", and a missing group stays "".
                                defaultval = defaultval == "" ? "" : defaultval.Substring(1);
                                try
                                {
                                    // Example: for "{{$File$}}" with Mediaurl "/v.wmv", the token
                                    // is replaced by "/v.wmv". A name that is not in the
                                    // collection gives null, and String.Replace with a null
                                    // replacement removes the token.
                                    searchval = searchval.Replace("{{$" + matchedval + "$}}", coll[matchedval]);
                                    // Example: "{{$Width$=320}}" with an empty Pwidth matches this
                                    // branch and becomes "320". With Pwidth "400" the else branch
                                    // puts "400" in its place.
                                    if(coll[matchedval] == "")
                                    {
                                        searchval = searchval.Replace("{{$" + matchedval + "$=" + defaultval + "}}", defaultval);
                                    }
                                    else
                                    {
                                        searchval = searchval.Replace("{{$" + matchedval + "$=" + defaultval + "}}", coll[matchedval]);
                                    }
                                }
                                catch (ArgumentException)
                                {
                                    
                                }
                                
                            }

                            // Textabove and Textbelow are added unencoded, which is why the tool
                            // pane allows HTML in them.
                            outputval += this.textabove;
                            outputval += searchval;
                            outputval += this.textbelow;
                        }
                    }
                }
            }
            // Only the success path reaches this Write, because every error branch writes its
            // message and returns early.
            output.Write(outputval);
        }

        /// <summary>
        /// Returns true only when the URL opens a site and the web it resolves to reports Exists.
        /// The catch turns only FileNotFoundException into false, and any other exception from
        /// SPSite passes on to the caller.
        /// </summary>
        public static bool CheckSPSite(string siteName)
        {
            try
            {
                using (SPSite oMainSite = new SPSite(siteName))
                {
                    using (SPWeb oWeb = oMainSite.OpenWeb())
                    {
                        // OpenWeb without arguments opens the web that matches the given URL, so
                        // this tests that web rather than the root web.
                        if (!oWeb.Exists)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // SPSite throws FileNotFoundException when no site collection exists at the URL,
                // and that case counts as a missing site.
                return false;
            }
        }
        
    }
}
