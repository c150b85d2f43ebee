/*
 * Calls Program's private Main with --self-test by reflection and expects 0, then checks
 * Program.Invitation. A pair or join fragment on either https origin is accepted and rebuilt on
 * Program.Origin, while each listed variant of scheme, host, port, path, query, user info or
 * fragment is refused with a null target.
 */
using System.Reflection;
using Xunit;

// Tests share Program.Origin and the Windows Forms message loop, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Feijian.Tests {
public class ProgramTests {
    [Fact]
    public void SelfTestReturnsZero() {
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--self-test" } }));
    }

    [Fact]
    public void InvitationAcceptsPairAndJoinOnBothOriginsRebuiltOnOrigin() {
        string target;
        Assert.True(Program.Invitation("https://feijian-drop.example/#pair=aZ9_-", out target));
        Assert.Equal(Program.Origin + "#pair=aZ9_-", target);
        Assert.True(Program.Invitation("https://feijian-hub.example/#join=00000000", out target));
        // The hub address is rebuilt on the drop origin, so only the fragment is carried over.
        Assert.Equal("https://feijian-drop.example/#join=00000000", target);
    }

    [Fact]
    public void InvitationRejectsEveryOtherForm() {
        string[] rejected = {
            "not a url", "http://feijian-drop.example/#pair=abc", "https://evil.example/#pair=abc",
            "https://feijian-drop.example:444/#pair=abc", "https://feijian-drop.example/x#pair=abc",
            "https://feijian-drop.example/?a=1#pair=abc", "https://u:p@feijian-drop.example/#pair=abc",
            "https://feijian-drop.example/", "https://feijian-drop.example/#pair=", "https://feijian-drop.example/#pair=a.b",
            "https://feijian-drop.example/#join=123456789", "https://feijian-drop.example/#join=1234567a", "https://feijian-drop.example/#other=abc"
        };
        foreach (string input in rejected) {
            string target;
            // The input is the failure message, so a failing case names itself.
            Assert.False(Program.Invitation(input, out target), input);
            Assert.Null(target);
        }
    }
}
}
