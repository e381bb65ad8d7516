/*
 * Checks that setting Mnemo also sets PS3Mnemo to its trimmed text, while setting PS3Mnemo leaves
 * Mnemo unchanged.
 */
using Xunit;

namespace Ps3Interpreter.Tests
{
    public class ParameterTests
    {
        [Fact]
        public void MnemoSetsTrimmedPS3MnemoButNotTheOtherWay()
        {
            Parameter parameter = new Parameter();
            parameter.Mnemo = " ABC ";
            Assert.Equal(" ABC ", parameter.Mnemo);
            Assert.Equal("ABC", parameter.PS3Mnemo);

            parameter.PS3Mnemo = "XYZ";
            Assert.Equal(" ABC ", parameter.Mnemo);
        }
    }
}
