/*
 * Checks that Support.Mask replaces a -RiftToken value, a Bearer value and a JSON token value with
 * <hidden>, leaving the rest of the line intact.
 */
using Xunit;

namespace BelsaFen.Tests;

public class SupportTests
{
    [Fact]
    public void MaskHidesTokensAndKeepsTheRestOfTheLine()
    {
        string Line = "start Game.exe -RiftToken=abc123 sent Authorization: Bearer xyz.789 body {\"token\":\"s3cret\",\"x\":1}";
        Assert.Equal("start Game.exe -RiftToken=<hidden> sent Authorization: Bearer <hidden> body {\"token\":\"<hidden>\",\"x\":1}",
            Support.Mask(Line));
    }
}
