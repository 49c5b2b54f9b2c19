/*
 * Checks Update after a Render, and how registry settings and lightweight components change what
 * is sent. RenderThenUpdate renders the example, opens an edited copy in the same Host and clicks
 * Update. It keeps only the lines from the last connect on, so the assertions see the update
 * alone. Update resends selected or changed components, and everything when the document differs
 * from the one rendered. Brackets that are not resent still keep their groups and places. The
 * registry key is deleted even when the test fails.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

public class UpdateTests
{
    /// <summary>Renders the example, then opens the edited copy and clicks Update: the lines of
    /// the update.</summary>
    static string[] RenderThenUpdate(Action<JObject> edit)
    {
        JObject edited = Host.Example();
        edit(edited);
        using (var host = new Host())
        {
            host.Open(Host.Example());
            host.Click("Render");
            host.Open(edited);
            host.Click("Update");
        }
        string[] link = Host.Link();
        // The last connect is the Update's; with no connect FindLastIndex gives -1 and Skip then
        // returns every line.
        return link.Skip(Array.FindLastIndex(link, l => l.StartsWith("connect"))).ToArray();
    }

    [Fact]
    public void UpdateResendsOnlyTheSelectedComponents()
    {
        string[] update = RenderThenUpdate(doc => doc["selection"] = JArray.Parse("[{ 'component': 'Base-1' }]"));
        Assert.StartsWith("connect \"Robot\" up=1 meterScale=1000 versions=10-12 update=1", update[0]);
        Assert.Contains("beginTriangleObject \"Base\"", update);
        Assert.DoesNotContain(update, l => l.StartsWith("beginTriangleObject \"Bracket\"") || l.StartsWith("setInstanceId"));
        // The brackets keep their groups and places, marked not to collapse.
        Assert.Equal(new[] { "setFlags 0x1", "setFlags 0x1" }, update.Where((l, i) => i > 0 && update[i - 1].StartsWith("transform") && update[i - 2] == "beginGroup \"Bracket\""));
        Assert.Equal("disconnect", update.Last());
    }

    [Fact]
    public void EachSendReportsItsProgressFromZero()
    {
        string[] update = RenderThenUpdate(doc => { });
        // Progress restarts at 0 with the first component, Base-1, instead of continuing from the
        // render.
        Assert.Equal("setProgress \"Base-1\" 0", update.First(l => l.StartsWith("setProgress")));
    }

    [Theory]
    [InlineData("stamp", false, true)]
    [InlineData("other document", true, true)]
    public void UpdateResendsChangedComponentsAndDocumentsTheRendererDoesNotHold(string edit, bool baseSent, bool bracketSent)
    {
        // A new stamp on a Bracket body resends the three Bracket objects but not Base; another
        // path means the renderer holds a different document, so everything is resent.
        string[] update = RenderThenUpdate(doc =>
        {
            if (edit == "stamp")
                doc["documents"]["C:\\Models\\Bracket.SLDPRT"]["bodies"][1]["stamp"] = 2;
            else
                doc["path"] = "C:\\Models\\Other.SLDASM";
        });
        Assert.Equal(baseSent, update.Contains("beginTriangleObject \"Base\""));
        Assert.Equal(bracketSent ? 3 : 0, update.Count(l => l == "beginTriangleObject \"Bracket\""));
    }

    [Fact]
    public void SettingsFromTheRegistryChangeWhatIsSent()
    {
        const string keyName = @"SOFTWARE\Telbelix\KeyShot 11\Plugins\SOLIDWORKS";
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
        {
            key.SetValue("SeparateMaterials", 1);
            key.SetValue("IncludeNurbs", 0);
            key.SetValue("Upaxis", 2);
            key.SetValue("interpolate", 0);
            // The finally block below deletes the whole key, so later tests run with defaults.
            key.SetValue("ResolveLightWeights", 1);
        }
        JObject doc = Host.Example(study: true);
        doc["components"][0]["state"] = "lightweight";
        try
        {
            using (var host = new Host())
            {
                host.Open(doc);
                host.Click("Render", "Yes");
                // With ResolveLightWeights set, only the animation question appears and no
                // lightweight dialog is shown.
                Assert.StartsWith("Output animations", host.Dialogs.Single());
            }
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyName);
        }
        string[] link = Host.Link();
        // Each assertion matches one setting: Upaxis 2 gives up=2, SeparateMaterials prefixes the
        // part name, IncludeNurbs 0 drops NURBS objects, interpolate 0 reaches the animation, and
        // the lightweight Base is resolved.
        Assert.StartsWith("connect \"\" up=2 ", link[0]);
        Assert.Contains("setGeneric 0 \"Bracket:red plastic:255:0:0\" texture=\"\" blend=1 bump=\"\" 1 0 0", link);
        Assert.DoesNotContain(link, l => l.StartsWith("beginNURBSObject"));
        Assert.Contains("beginAnimation \"Assembly motion study\" 0 1 interpolate=0", link);
        Assert.Contains("beginGroup \"Base\"", link);
    }

    static JObject WithLightweightBase()
    {
        JObject doc = Host.Example();
        doc["components"][0]["state"] = "lightweight";
        return doc;
    }

    [Fact]
    public void LightweightComponentsAreResolvedOnYesAndFromThenOnWithoutAsking()
    {
        JObject doc = WithLightweightBase();
        using (var host = new Host())
        {
            host.Open(doc);
            host.Click("Render", "Yes");
            Assert.StartsWith("Lightweight Components detected.", host.Dialogs.Single());
            host.Open(doc);
            host.Click("Render");
        }
        string[] link = Host.Link();
        // Both renders send Base resolved, and the second Click, given no answers, asserts that no
        // dialog was shown.
        Assert.Equal(2, link.Count(l => l == "beginTriangleObject \"Base\""));
        Assert.DoesNotContain("beginGroup \"Base-1\"", link);
    }

    [Fact]
    public void LightweightComponentsAreSentAsTheyAreOnNoAndNothingIsSentOnCancel()
    {
        JObject doc = WithLightweightBase();
        using (var host = new Host())
        {
            host.Open(doc);
            host.Click("Render", "No");
        }
        // On No the component goes out under its instance name with values unscaled, -0.1 instead
        // of -100.
        Assert.Contains("beginTriangleObject \"Base-1\"", Host.Link());
        Assert.Contains("addVertex -0.1 -0.1 0.01", Host.Link());
        using (var host = new Host())
        {
            host.Open(doc);
            host.Click("Render", "Cancel");
        }
        Assert.Empty(Host.Link());
    }
}
