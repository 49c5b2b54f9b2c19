/*
 * Checks the scene that each menu action produces. Render streams the opened document into the
 * link file. Export writes it into the file named in the save dialog and leaves the link empty. A
 * missing link setting makes Render show the connection error instead. Most tests open a JSON
 * document through Host, click a menu item, answer its dialogs and read the link once the Host is
 * disposed; the Render helper wraps that sequence for tests without dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class RenderTests
{
    [Fact]
    public void RenderSendsTheDocumentOverTheLiveLink()
    {
        using (var host = new Host())
        {
            host.Open(Host.Example());
            host.Click("Render");
        }
        string[] link = Host.Link();
        // A first render connects with an empty name and update=0, whereas UpdateTests expects the
        // held document's name and update=1; meterScale=1000 goes with the millimetre values
        // below.
        Assert.StartsWith("connect \"\" up=1 meterScale=1000 versions=10-12 update=0 camera=\"Camera1\"", link[0]);
        Assert.Equal("beginGroup \"Robot\"", link[1]);
        Assert.Equal("disconnect", link.Last());
        // Each visible component in its place relative to its parent, in mm; the hidden Bracket-3
        // and the suppressed Base-2 are not sent.
        var placed = Enumerable.Range(1, link.Length - 1).Where(i => link[i].StartsWith("transform")).Select(i => link[i - 1] + " " + link[i]);
        Assert.Equal(new[]
        {
            "beginGroup \"Base\" transform [1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1]",
            "beginGroup \"Arm\" transform [1 0 0 0 0 1 0 0 0 0 1 0 0 0 50 1]",
            "beginGroup \"Bracket\" transform [1 0 0 0 0 1 0 0 0 0 1 0 100 0 0 1]",
            "beginGroup \"Bracket\" transform [0 1 0 0 -1 0 0 0 0 0 1 0 -100 0 0 1]",
        }, placed);
        // The Bracket part is defined once, one object for each body and material, and instanced
        // in both places; Base, with a material on its component, is written in its place.
        Assert.Equal(3, link.Count(l => l == "beginTriangleObject \"Bracket\""));
        // Three distinct instance ids, each written twice: one per Bracket object, once for each
        // of its two placements.
        Assert.Equal(new[] { 2, 2, 2 }, link.Where(l => l.StartsWith("setInstanceId")).GroupBy(l => l).Select(g => g.Count()));
        // Colour channels are written as value/255, e.g. steel's 200 gives 0.784314 and oak's 154,
        // 136 and 32 give 0.603922, 0.533333 and 0.12549.
        Assert.Contains("setGeneric 0 \"red plastic:255:0:0\" texture=\"\" blend=1 bump=\"\" 1 0 0", link);
        Assert.Contains("setGeneric 1 \"steel:200:200:200\" texture=\"\" blend=1 bump=\"\" 0.784314 0.784314 0.784314", link);
        Assert.Contains("setGeneric 2 \"oak:154:136:32 (oak.jpg)\" texture=\"C:\\Textures\\oak.jpg\" blend=1 bump=\"\" 0.603922 0.533333 0.12549", link);
        Assert.Contains("setGeneric 3 \"blue paint:0:0:255\" texture=\"\" blend=1 bump=\"\" 0 0 1", link);
        // Base's faces in one object, vertices in mm, triangles indexed across its faces.
        int baseObject = Array.IndexOf(link, "beginTriangleObject \"Base\"");
        // The Base object opens with three vertices and one normal; UpdateTests shows the same
        // corner sent unscaled as -0.1 -0.1 0.01 when the component stays lightweight.
        Assert.Equal(new[] { "addVertex -100 -100 10", "addVertex 100 -100 10", "addVertex 100 100 10", "addNormal 0 0 1" }, link.Skip(baseObject + 1).Take(4));
        // Each face's vertices are numbered after the previous face's, so the second triangle
        // starts at 3; the scan stops at the first line starting with end.
        Assert.Equal(new[] { "addTriangle 0 1 2", "addTriangle 3 4 5", "addTriangle 6 7 8", "setMaterial 3" }, link.Skip(baseObject).TakeWhile(l => !l.StartsWith("end")).Where(l => l.StartsWith("addTriangle") || l.StartsWith("setMaterial")));
        Assert.Contains("addUV 1 1", link);
        // The NURBS face with its surface and trim loop.
        int nurbs = Array.IndexOf(link, "beginNURBSObject \"Base\"");
        Assert.Equal(new[] { "setKnotDomain 0 1 0 1", "setOrderUV 2 2" }, link.Skip(nurbs + 1).Take(2));
        Assert.Contains("addControlPoint 100 100 10 1", link);
        // With order 2 and 7 knots the trim curve has 7 - 2 = 5 control points, which the next
        // assertion counts.
        Assert.Equal(new[] { "beginTrim", "addTrimCurve 1 1", "addTrimNumKnots 7", "setTrimOrder 2" }, link.Skip(Array.IndexOf(link, "beginTrim")).Take(4));
        Assert.Equal(5, link.Count(l => l.StartsWith("addTrimControlPoint")));
        // Both cameras, the second orthographic.
        Assert.Contains("setCamera eye=500 500 500 dir=-0.6 -0.6 -0.6 up=0 0 1 ortho=0 fov=40.11", link);
        Assert.Equal("setCamera eye=-0 -0 -0 dir=0 0 -1 up=0 1 0 ortho=1 fov=28.65", link[Array.IndexOf(link, "beginCamera \"Camera2\"") + 1]);
    }

    [Fact]
    public void HostProgramStartsTheAddInOnlyWithTheBridge()
    {
        string dir = Path.Combine(Host.Dir, "nobridge");
        Directory.CreateDirectory(dir);
        // With only these files copied, the add-in's ConnectToSW must return false, so the host
        // program prints its error and exits with 1.
        foreach (string file in new[] { "KeyShot11SwAddIn.dll", "KeyShot11SwAddIn.dll.config", "libkernel32.so", "SwHost.exe", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(Host.Dir, file), Path.Combine(dir, file), true);
        var start = new ProcessStartInfo("mono", "SwHost.exe KeyShot11SwAddIn.dll") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
        using (Process host = Process.Start(start))
        {
            // Standard error is read to its end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits for it.
            string error = host.StandardError.ReadToEnd();
            host.WaitForExit();
            Assert.Equal(1, host.ExitCode);
            Assert.Contains("The add-in did not connect.", error);
        }
    }

    [Fact]
    public void ExportWritesTheSceneIntoTheChosenFile()
    {
        string scene = Path.Combine(Host.Dir, "scene.bip");
        File.Delete(scene);
        using (var host = new Host())
        {
            host.Open(Host.Example());
            // The name is typed without an extension and the file written is scene.bip; OK answers
            // the success message.
            host.Click("Export", "file:" + Path.Combine(Host.Dir, "scene"), "OK");
            Assert.Equal(new[] { "Save As", "Successfully exported to \"" + scene + "\"" }, host.Dialogs);
        }
        string[] lines = File.ReadAllLines(scene);
        Assert.Equal("openFile \"" + scene + "\" \"Robot\" up=1 meterScale=1000 camera=\"Camera1\" id=1652758611", lines[0]);
        Assert.Equal("beginGroup \"Robot\"", lines[1]);
        Assert.Equal(3, lines.Count(l => l == "beginTriangleObject \"Bracket\""));
        Assert.Equal("closeFile", lines.Last());
        // Export writes only to the chosen file; Host deletes the link file when created, so an
        // empty link means nothing was sent.
        Assert.Empty(Host.Link());
    }

    [Fact]
    public void ExportCancelledWritesNothing()
    {
        using (var host = new Host())
        {
            host.Open(Host.Example());
            host.Click("Export", "Cancel");
            Assert.Equal(new[] { "Save As" }, host.Dialogs);
        }
        Assert.Empty(Host.Link());
    }

    [Fact]
    public void ConnectionFailureShowsTheBridgesMessageAndSendsNothing()
    {
        using (var host = new Host(linked: false))
        {
            host.Open(Host.Example());
            host.Click("Render", "OK");
            Assert.Equal("An error occured during connection to KeyShot: \nNo KeyShot renderer was found (SCENE_LINK_FILE is not set).", host.Dialogs.Single());
        }
        Assert.Empty(Host.Link());
    }

    [Fact]
    public void DocumentWithoutPathIsSentUnderADefaultName()
    {
        var doc = Host.Example();
        doc["path"] = "";
        Assert.Equal("beginGroup \"SOLIDWORKS document\"", Render(doc)[1]);
    }

    /// <summary>Opens the document, clicks Render: the link's lines.</summary>
    static string[] Render(JObject doc)
    {
        using (var host = new Host())
        {
            host.Open(doc);
            host.Click("Render");
        }
        return Host.Link();
    }

    [Fact]
    public void ANurbsFaceIsSentOnce()
    {
        // The Base part in mm, its NURBS face's last control point at a 30 mm corner.
        JObject part = (JObject)Host.Example()["documents"]["C:\\Models\\Base.SLDPRT"];
        part["unit"] = "mm";
        part["bodies"][0]["faces"][0]["nurbs"]["points"] = JArray.Parse("[-0.1, -0.1, 0.01, 0.1, -0.1, 0.01, -0.1, 0.1, 0.01, 0.03, 0.03, 0.03]");
        // The part is opened on its own; with unit mm the 0.03 values become 30, the same factor
        // of 1000 as the metre scale.
        string[] link = Render(part);
        Assert.Single(link, l => l.StartsWith("beginNURBSObject"));
        Assert.Contains("addControlPoint 30 30 30 1", link);
        Assert.Equal("disconnect", link.Last());
    }

    [Theory]
    [InlineData("mil", "addVertex 1000 0 0")]
    [InlineData("uin", "addVertex 1e+06 0 0")]
    public void VerticesOfAnInchLongEdgeAreSentInTheDocumentsUnit(string unit, string vertex)
    {
        // 0.0254 is one inch, that is 1000 mil or 1e+06 micro-inch, so the vertex is written in
        // the document's unit.
        string[] link = Render(JObject.Parse("{ 'unit': '" + unit + "', 'bodies': [{ 'name': 'Edge', 'faces': [{ 'triangles': [0, 0, 0, 0.0254, 0, 0, 0, 0.0254, 0] }] }] }"));
        Assert.Contains(vertex, link);
    }
}
