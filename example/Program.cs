// Does the host's part: makes the web part, applies each Name=Value setting in the order given and renders it to standard output.
using System;
using System.Reflection;
using System.Web.UI;
using JalmeVo;

static class Program
{
    static void Main(string[] args)
    {
        var webPart = new MediaPlayerWebpart();
        foreach (string setting in args)
        {
            string[] nameValue = setting.Split(new[] { '=' }, 2);
            PropertyInfo property = typeof(MediaPlayerWebpart).GetProperty(nameValue[0])
                ?? throw new ArgumentException("The web part has no setting named " + nameValue[0]);
            property.SetValue(webPart, Convert.ChangeType(nameValue[1], property.PropertyType));
        }
        using (var output = new HtmlTextWriter(Console.Out))
        {
            webPart.RenderControl(output);
        }
        Console.WriteLine();
    }
}
