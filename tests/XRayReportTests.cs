/*
 * Runs the same checks as the chemistry tests against the X-ray listener. Tests wait on SlagResult
 * row counts before reading SlagSample and SlagResult, four results are stored per report, and the
 * id column is spelled slagSampleId.
 */
using Xunit;

namespace ChemistryService.Tests
{
    public class XRayReportTests
    {
        /// <summary>
        /// The date is month/day/year on a 12-hour clock, so 3/7/2024 2:05:09 PM is asserted as 7
        /// March 2024 14:05:09. The oxide values are plain, below-limit, in brackets and
        /// unreadable, and Xx is not stored.
        /// </summary>
        private const string Report =
            "Date: 3/7/2024 2:05:09 PM\r\nMethod: XRF1\r\nHeat: 241234\r\nSample: SL1\r\n" +
            "FeO: 21.456789\r\nCaO: <0.01\r\nSiO2: (12.3)\r\nMgO: n/a\r\nXx: 5\r\n";

        [Fact]
        public async Task ReportIsStoredAsOneSlagSampleWithARoundedResultPerConfiguredOxide()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.XRayPort, Report);
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("SlagResult").Count == 4);

            var sample = Assert.Single(service.Database.Rows("SlagSample"));
            Assert.Equal("241234", sample["HeatName"]);
            Assert.Equal("SL1", sample["SampleCode"]);
            Assert.Equal("XRF1", sample["Method"]);
            Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 9), sample["SampleDate"]);

            var results = service.Database.Rows("SlagResult");
            Assert.All(results, result => Assert.Equal(sample["slagSampleId"], result["slagSampleId"]));
            // 21.456789 rounds to 21.4568, "<0.01" gives 0.01, "(12.3)" gives 12.3, and "n/a" is a
            // null value. Xx gets no row.
            Assert.Equal(
                new Dictionary<string, object?> { ["FeO"] = 21.4568f, ["CaO"] = 0.01f, ["SiO2"] = 12.3f, ["MgO"] = null },
                results.ToDictionary(result => (string)result["ElementName"]!, result => result["ElementValue"]));
        }

        [Fact]
        public async Task ReportSplitAcrossReadsOrSharingOneReadIsStoredWhole()
        {
            await using var service = new ServiceHost();
            int oxides = Report.IndexOf("FeO: ");
            // The first send splits one report across two reads. The second send carries two
            // reports in one write.
            await ServiceHost.SendAsync(service.XRayPort, Report.Substring(0, oxides), Report.Substring(oxides));
            await ServiceHost.SendAsync(service.XRayPort, Report.Replace("SL1", "SL2") + Report.Replace("SL1", "SL3"));
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("SlagResult").Count == 12);

            Assert.Equal(new[] { "SL1", "SL2", "SL3" }, service.Database.Rows("SlagSample").Select(sample => sample["SampleCode"]));
        }

        [Fact]
        public async Task ReportWithoutMethodIsStoredWithoutMethod()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.XRayPort, Report.Replace("Method: XRF1\r\n", ""));
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("SlagResult").Count == 4);

            Assert.Null(Assert.Single(service.Database.Rows("SlagSample"))["Method"]);
        }

        [Fact]
        public async Task SameReportAgainGetsNoSecondSetOfResults()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.XRayPort, Report);
            await ServiceHost.SendAsync(service.XRayPort, Report);
            // Reports are written one at a time in arrival order, so once a later sample is stored
            // the repeated one has been handled.
            await ServiceHost.SendAsync(service.XRayPort, Report.Replace("SL1", "SL2"));
            await ServiceHost.WaitUntilAsync(() => service.Database.Rows("SlagSample").Count == 2);

            // The first stored sample, id 1, must keep exactly four results after the repeat.
            Assert.Equal(4, service.Database.Rows("SlagResult").Count(result => Equals(result["slagSampleId"], 1)));
        }
    }
}
