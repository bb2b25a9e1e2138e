/*
 * Runs the chemistry listener end to end. Each test starts a fresh ServiceHost, writes report text
 * to its chemistry port, and polls the MES tables until an expected row count appears before
 * asserting, because storing happens after the send returns. The counts assume four stored results
 * per report.
 */
using Xunit;

namespace ChemistryService.Tests
{
    public class ChemistryReportTests
    {
        /// <summary>
        /// Per the asserts below, "07,12 26,04,26" is the time, then day, month and year, giving 26
        /// April 2026 07:12. The Sample fields give the heat from the first two parts, then the
        /// sample code and technician. The element lines cover a plain value, a below-limit value,
        /// a percent name, an unreadable number and Xx, which is not stored.
        /// </summary>
        private const string Report =
            "Date: 07,12 26,04,26\r\nProgram: FE-LA\r\nTask: T1\r\nQuality: S235JR\r\nType Standard: STD-1\r\n" +
            "Sample: 24,1234,PB12,,,Bob\r\nC: 0.12345\r\nMn: <0.0012\r\nFE%: 98.123456\r\nCr: 1.2.3\r\nXx: 5\r\n";

        [Fact]
        public async Task ReportIsStoredAsOneSampleWithARoundedResultPerConfiguredElement()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.ChemistryPort, Report);
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("ChemistryResult").Count == 4);

            var sample = Assert.Single(service.Database.Rows("ChemistrySample"));
            Assert.Equal("241234", sample["HeatName"]);
            Assert.Equal("PB12", sample["SampleCode"]);
            Assert.Equal(12, sample["SampleSequence"]);
            Assert.Equal("S235JR", sample["GradeName"]);
            Assert.Equal("Bob", sample["Technician"]);
            Assert.Equal("STD-1", sample["StandardName"]);
            Assert.Equal(new DateTime(2026, 4, 26, 7, 12, 0), sample["ResultsDate"]);

            var results = service.Database.Rows("ChemistryResult");
            Assert.All(results, result => Assert.Equal(sample["ChemistrySampleId"], result["ChemistrySampleId"]));
            // Values are rounded to four decimals. 0.12345 becomes 0.1235, "<0.0012" drops the
            // sign to give 0.0012, FE% is stored as FEPercentage with 98.1235, and the unreadable
            // 1.2.3 gives a null value. Xx gets no row.
            Assert.Equal(
                new Dictionary<string, object?> { ["C"] = 0.1235f, ["Mn"] = 0.0012f, ["FEPercentage"] = 98.1235f, ["Cr"] = null },
                results.ToDictionary(result => (string)result["ElementName"]!, result => result["ElementValue"]));
        }

        [Fact]
        public async Task ReportSplitAcrossReadsOrSharingOneReadIsStoredWhole()
        {
            await using var service = new ServiceHost();
            // Splitting before the first element line makes the service join two reads into one
            // report. The next send puts two reports in one write, which must be split apart.
            int elements = Report.IndexOf("C: ");
            await ServiceHost.SendAsync(service.ChemistryPort, Report.Substring(0, elements), Report.Substring(elements));
            await ServiceHost.SendAsync(service.ChemistryPort, Report.Replace("PB12", "PB13") + Report.Replace("PB12", "PB14"));
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("ChemistryResult").Count == 12);

            Assert.Equal(new[] { "PB12", "PB13", "PB14" }, service.Database.Rows("ChemistrySample").Select(sample => sample["SampleCode"]));
            Assert.Empty(service.Database.Rows("RejectedChemistrySample"));
        }

        [Fact]
        public async Task ReportWithoutQualityIsStoredWithoutGrade()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.ChemistryPort, Report.Replace("Quality: S235JR\r\n", ""));
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("ChemistryResult").Count == 4);

            Assert.Null(Assert.Single(service.Database.Rows("ChemistrySample"))["GradeName"]);
        }

        [Fact]
        public async Task SameReportAgainGetsNoSecondSetOfResults()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.ChemistryPort, Report);
            await ServiceHost.SendAsync(service.ChemistryPort, Report);
            // Reports are written one at a time in arrival order, so once a later sample is stored
            // the repeated one has been handled.
            await ServiceHost.SendAsync(service.ChemistryPort, Report.Replace("PB12", "PB13"));
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("ChemistrySample").Count == 2);

            // Equals is needed because the row value is an object. The first stored sample, id 1,
            // must still hold exactly four results.
            Assert.Equal(4, service.Database.Rows("ChemistryResult").Count(result => Equals(result["ChemistrySampleId"], 1)));
        }

        [Fact]
        public async Task ReportWithoutHeatNumberIsRecordedAsRejectedAndNotInserted()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.ChemistryPort, Report.Replace("24,1234,PB12", "24,,PB12"));
            await ServiceHost.SendAsync(service.ChemistryPort, Report);
            // The good report, sent after the rejected one, gives a point to wait on, since
            // reports are handled in arrival order.
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("ChemistrySample").Count == 1);

            var rejected = Assert.Single(service.Database.Rows("RejectedChemistrySample"));
            Assert.StartsWith("missing HeatNumber", (string?)rejected["Reason"]);
            // The header fields and the raw element texts are kept. Mn loses its "<", Xx is left
            // out, and Cr comes before FE%, unlike the report's order.
            Assert.Equal("Grade=S235JR, TypeStandard=STD-1, Program=FE-LA, Task=T1", rejected["SampleDetails"]);
            Assert.Equal("C=0.12345, Mn=0.0012, Cr=1.2.3, FE%=98.123456", rejected["ChemistryResults"]);
            Assert.Equal("241234", Assert.Single(service.Database.Rows("ChemistrySample"))["HeatName"]);
        }
    }
}
