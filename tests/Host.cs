using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KeyShot11SwAddIn;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the add-in in the CAD host stand-in as the host does, opens documents, clicks menu
/// items and answers the dialogs that they show; the renderer's link is a file.
/// </summary>
class Host : IDisposable
{
    public static readonly string Dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
    public static readonly string LinkFile = Path.Combine(Dir, "link.txt");
    readonly SldWorks app = new SldWorks();
    readonly SwAddin addin = new SwAddin();
    /// <summary>The text of each message box shown, and "Save As" for the save dialog.</summary>
    public readonly List<string> Dialogs = new List<string>();

    public Host(bool linked = true)
    {
        File.Delete(LinkFile);
        Environment.SetEnvironmentVariable("SCENE_LINK_FILE", linked ? LinkFile : null);
        Assert.True(addin.ConnectToSW(app, 1));
    }

    /// <summary>The example document, without its motion study unless asked for.</summary>
    public static JObject Example(bool study = false)
    {
        JObject doc = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "Robot.json")));
        if (!study)
            doc.Remove("studies");
        return doc;
    }

    public void Open(JObject doc)
    {
        string file = Path.Combine(Dir, "doc.json");
        File.WriteAllText(file, doc.ToString());
        app.OpenDoc(file);
    }

    /// <summary>
    /// Clicks a menu item and answers each dialog in turn with a button's text, or for the save
    /// dialog with "file:" and the name typed in before Save.
    /// </summary>
    public void Click(string menuItem, params string[] answers)
    {
        int shown = Dialogs.Count;
        var answered = new HashSet<Form>();
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => answered.Add(f)).ToList())
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Dialogs.Add(text != null ? (string)text.GetValue(form) : form.Text);
                string answer = answers.ElementAtOrDefault(Dialogs.Count - shown - 1) ?? "Cancel";
                if (answer.StartsWith("file:"))
                {
                    Controls(form).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = answer.Substring(5);
                    answer = "Save";
                }
                Controls(form).OfType<Button>().Single(b => b.Text.Replace("&", "") == answer).PerformClick();
            }
        };
        timer.Start();
        try
        {
            app.ClickMenuItem(menuItem);
        }
        finally
        {
            timer.Dispose();
        }
        Assert.Equal(answers.Length, Dialogs.Count - shown);
    }

    static IEnumerable<Control> Controls(Control control)
    {
        return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
    }

    public static string[] Link()
    {
        return File.Exists(LinkFile) ? File.ReadAllLines(LinkFile) : new string[0];
    }

    public void Dispose()
    {
        addin.DisconnectFromSW();
    }
}
