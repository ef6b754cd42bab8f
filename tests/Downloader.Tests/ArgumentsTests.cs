/*
 * Checks the exit code for bad command lines: two arguments end as a cancel, and an empty first or
 * second argument ends as wrong parameters.
 */
using Xunit;

namespace Downloader.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void FewerThanThreeArgumentsCancelAndEmptyUrlOrPathAreWrongParameters()
        {
            Assert.Equal(Program.EXIT_CANCEL, ProgramRun.Run(new[] { "a", "b" }));
            Assert.Equal(Program.EXIT_WRONG_PARAMETERS, ProgramRun.Run(new[] { "", "b", "rr" }));
            Assert.Equal(Program.EXIT_WRONG_PARAMETERS, ProgramRun.Run(new[] { "a", "", "rr" }));
        }
    }
}
