/*
 * Unit tests for the integration validator's sale, hose close and close end checks. Each test
 * feeds frames in order and reads Response, Ignore or ContainsErrors right after each call,
 * because these reflect the last frame validated. The close end test depends on hose closes
 * recorded earlier on the same validator.
 */
using NLog;
using Xunit;
using ZigbeeLib.AlneDex.Versions;

namespace ZigbeeLib.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so hose closes recorded in one test never
        /// reach another.
        /// </summary>
        private readonly IntegrationDataValidation validator = new IntegrationDataValidation("Dominus", LogManager.GetLogger("Dominus"), true);

        /// <summary>
        /// Builds a hose close frame. The value just before volumeEnd is 1000, so a volumeEnd of
        /// 500 runs backwards, and consecutive is the value echoed in the repeat response.
        /// </summary>
        private static string Hose(string hose, string volumeEnd = "2000", string consecutive = "31")
        {
            return ";CI;20261211060000;20261211140000;1;" + hose + ";1;1000;" + volumeEnd + ";10000;20000;" + consecutive + ";7;9500;0;FE";
        }

        [Fact]
        public void ASaleNeedsAllItsFieldsAndWholeNumbers()
        {
            Assert.False(validator.ValidateSale(";VE;20261211101010;1001;1"));
            Assert.Equal(";NACK;1001;01", validator.Response);
            Assert.False(validator.ValidateSale(";VE"));
            Assert.Equal(";NACK;;01", validator.Response);
            // Has the same field count as the valid sale below, but 95.5 is not a whole number, so
            // the code is 03 rather than 01.
            Assert.False(validator.ValidateSale(";VE;20261211101010;1002;1;2;1;95.5;10000;95000;0;ABC123;1000;7;19;55;FE;2001;1;0;0;0;0;AB"));
            Assert.Equal(";NACK;1002;03", validator.Response);
            Assert.True(validator.ValidateSale(";VE;20261211101010;1003;1;2;1;9500;10000;95000;0;ABC123;1000;7;19;55;FE;2001;1;0;0;0;0;AB"));
            Assert.Equal("", validator.Response);
        }

        [Fact]
        public void AHoseCloseNeedsAllItsFieldsWholeNumbersAndIsTakenOnce()
        {
            Assert.False(validator.ValidateCloseHose("PCC201", ";CI;20261211060000;1"));
            Assert.Equal(";CI;NACK;01", validator.Response);
            Assert.False(validator.ValidateCloseHose("PCC201", Hose("1", "2000.5")));
            Assert.Equal(";CI;NACK;03", validator.Response);

            Assert.True(validator.ValidateCloseHose("PCC201", Hose("1")));
            Assert.False(validator.Ignore);
            // The identical frame sent again is still accepted, but it is flagged Ignore and
            // answered with ACK0 plus its consecutive, 31.
            Assert.True(validator.ValidateCloseHose("PCC201", Hose("1")));
            Assert.True(validator.Ignore);
            Assert.Equal(";CI;ACK0;31", validator.Response);
        }

        [Fact]
        public void ACloseEndNeedsHoseClosesAndMarksPeriodsWithErrors()
        {
            Assert.False(validator.ValidateCloseEnd("PCC202", ";CF;20261211060000;20261211140000;33;7;1"));
            Assert.Equal(";CF;NACK;01", validator.Response);
            // The frame is full length, but no hose close has been taken yet for PCC202, so it is
            // refused with the same code as a short frame.
            Assert.False(validator.ValidateCloseEnd("PCC202", ";CF;20261211060000;20261211140000;33;7;1;FE;0;1"));
            Assert.Equal(";CF;NACK;01", validator.Response);

            validator.ValidateCloseHose("PCC202", Hose("1"));
            Assert.True(validator.ValidateCloseEnd("PCC202", ";CF;20261211060000;20261211140000;33;7;1;FE;0;1"));
            Assert.False(validator.ContainsErrors);

            validator.ValidateCloseHose("PCC202", Hose("1"));
            // Differs from the accepted frame above only in its consecutive and in the field after
            // 7, now 2. It is still accepted, but the period is marked with errors.
            Assert.True(validator.ValidateCloseEnd("PCC202", ";CF;20261211060000;20261211140000;34;7;2;FE;0;1"));
            Assert.True(validator.ContainsErrors);

            // An ending volume of 500, below the earlier 1000, leads the following close end to be
            // marked with errors while still being accepted.
            validator.ValidateCloseHose("PCC202", Hose("1", "500"));
            Assert.True(validator.ValidateCloseEnd("PCC202", ";CF;20261211060000;20261211140000;35;7;1;FE;0;1"));
            Assert.True(validator.ContainsErrors);
        }
    }
}
