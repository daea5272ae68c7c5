/*
 * Checks that text run through Account.Quote, including quotes, a backslash, a newline and a
 * control character, parses back unchanged as a LoginReply error.
 */
using Xunit;

namespace BelsaFen.Tests;

public class AccountTests
{
    [Fact]
    public void QuotedTextReadsBackEqual()
    {
        string Text = "say \"hi\" \\ then\nnext\u0001end";
        Assert.Equal(Text, Account.Parse<LoginReply>("{\"error\":" + Account.Quote(Text) + "}").Error);
    }
}
