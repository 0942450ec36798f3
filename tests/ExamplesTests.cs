/*
 * Runs the examples program in a fresh directory, presses one key and closes its input, then
 * checks that its printed output holds the three expected signal lines.
 */
using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class ExamplesTests
    {
        [Fact]
        public void ShowsAllFourDirectionsAndEndsOnAKey()
        {
            using (Process examples = BuiltPrograms.Start("InterfaceExamples.exe", BuiltPrograms.NewDirectory()))
            {
                examples.StandardInput.Write("x");
                examples.StandardInput.Close();
                // WaitForExit returns false if the program is still running after 60 seconds, so a
                // hung program fails the assertion instead of blocking the run.
                Assert.True(examples.WaitForExit(60000));
                string output = examples.StandardOutput.ReadToEnd();
                Assert.Contains("signal=NewMPTPMessageInd, gprsFixedDeviceId=08637860, gprsUserDeviceId=358123456789, mptpMessage=!TRG", output);
                Assert.Contains("signal=SendGPRSMessageReq, gprsConnectionId=08637860, gprsMessage=BENR,0000,##,1000,158", output);
                Assert.Contains("signal=SendGPRSMessageReq, gprsConnectionId=08637860, gprsMessage=BENR,0000,#?LOC#,0001,187", output);
            }
        }
    }
}
