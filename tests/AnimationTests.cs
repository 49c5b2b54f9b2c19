/*
 * Clicks Render on the example document with its motion study and then reads the renderer's link
 * file. Answering Yes to the single animation question must send keyframes only for the camera and
 * the Arm group. Answering No must still send the scene, but with no animation or
 * collecting-progress lines. Cancel must leave the link empty. Animations turns the flat link
 * lines into one record per animation, headed by the group or camera that contains it.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class AnimationTests
{
    /// <summary>Each animation sent, with the group or camera that it is in and its lines.</summary>
    static List<string[]> Animations(string[] link)
    {
        // Holds the begin line of each group or camera still open, so Peek yields the innermost
        // container; a beginAnimation outside any container would make Peek throw.
        var open = new Stack<string>();
        var animations = new List<string[]>();
        // A record is the container plus the run of beginAnimation, addFrame and setFolder lines
        // starting at i; the run ends at the first other line, so endAnimation is never part of a
        // record.
        for (int i = 0; i < link.Length; i++)
        {
            if (link[i].StartsWith("beginGroup") || link[i].StartsWith("beginCamera"))
                open.Push(link[i]);
            else if (link[i] == "endGroup" || link[i] == "endCamera")
                open.Pop();
            else if (link[i].StartsWith("beginAnimation"))
                animations.Add(new[] { open.Peek() }.Concat(link.Skip(i).TakeWhile(l => l.StartsWith("beginAnimation") || l.StartsWith("addFrame") || l.StartsWith("setFolder"))).ToArray());
        }
        return animations;
    }

    [Fact]
    public void RenderSendsTheAnimationsOfTheMovingComponentAndCamera()
    {
        using (var host = new Host())
        {
            host.Open(Host.Example(study: true));
            host.Click("Render", "Yes");
            Assert.StartsWith("Output animations from Motion Study \"Motion Study 1\"?", host.Dialogs.Single());
        }
        string[] link = Host.Link();
        Assert.Equal(4, link.Count(l => l.StartsWith("setProgress \"Collecting animations (Motion Study 1)\"")));
        // Base and the brackets, which don't move against their parents, get none.
        Assert.Equal(new[]
        {
            new[]
            {
                "beginCamera \"Camera1\"", "beginAnimation \"Assembly motion study\" 0 1 interpolate=1",
                "addFrame 0 [1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1]", "addFrame 250 [1 0 0 0 0 1 0 0 0 0 1 0 25 0 0 1]",
                "addFrame 500 [1 0 0 0 0 1 0 0 0 0 1 0 50 0 0 1]", "addFrame 750 [1 0 0 0 0 1 0 0 0 0 1 0 75 0 0 1]",
                "setFolder \"Motion Study 1\""
            },
            new[]
            {
                "beginGroup \"Arm\"", "beginAnimation \"Assembly motion study\" 0 1 interpolate=1",
                "addFrame 0 [1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1]", "addFrame 250 [1 0 0 0 0 1 0 0 0 0 1 0 0 25 0 1]",
                "addFrame 500 [1 0 0 0 0 1 0 0 0 0 1 0 0 50 0 1]", "addFrame 750 [1 0 0 0 0 1 0 0 0 0 1 0 0 75 0 1]",
                "setFolder \"Motion Study 1\""
            },
        }, Animations(link));
        // Records stop before endAnimation, so this checks separately that endAnimation directly
        // follows the Arm animation's setFolder, searching from the Arm group onwards.
        Assert.Equal("endAnimation", link[System.Array.IndexOf(link, "setFolder \"Motion Study 1\"", System.Array.IndexOf(link, "beginGroup \"Arm\"")) + 1]);
    }

    [Fact]
    public void NoSendsTheSceneWithoutAnimationsAndCancelSendsNothing()
    {
        using (var host = new Host())
        {
            host.Open(Host.Example(study: true));
            host.Click("Render", "No");
        }
        Assert.Equal("disconnect", Host.Link().Last());
        Assert.DoesNotContain(Host.Link(), l => l.StartsWith("beginAnimation") || l.StartsWith("setProgress \"Collecting"));
        using (var host = new Host())
        {
            host.Open(Host.Example(study: true));
            host.Click("Render", "Cancel");
        }
        Assert.Empty(Host.Link());
    }
}
