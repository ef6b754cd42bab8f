using Xunit;

namespace Downloader.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void FewerThanThreeArgumentsCancelAndEmptyUrlOrPathAreWrongParameters()
        {
            Assert.Equal(Program.EXIT_CANCEL, Program.Main(new[] { "a", "b" }));
            Assert.Equal(Program.EXIT_WRONG_PARAMETERS, Program.Main(new[] { "", "b", "rr" }));
            Assert.Equal(Program.EXIT_WRONG_PARAMETERS, Program.Main(new[] { "a", "", "rr" }));
        }
    }
}
