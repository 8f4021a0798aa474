/*
 * Checks which sub-roles WorkflowDMO.GetSubRoleItems asks to approve a lot disposition, given its
 * flags and its lots. xUnit builds a new instance of the class for each test, so every test gets
 * its own disposition, inserted in the constructor. Flags and AddLot write through
 * LotDispositionDMO, and SubRoles parses the returned clause into a sorted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Models;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Which sub-roles must approve a lot disposition (WorkflowDMO.GetSubRoleItems), from its flags
    /// and its lots. The seed maps HEXFET-7 and -8 to 'YE HEXFET', IGBT-5 and IGBT_MA-5 to 'YE IGBT'.
    /// </summary>
    public class LotDispositionRoutingTests
    {
        private readonly LotDispositionDMO dmo = new LotDispositionDMO();
        private readonly LotDisposition lotDispo = new LotDisposition { Title = "routing", OriginatorID = 2 };

        public LotDispositionRoutingTests()
        {
            // The insert gives lotDispo the IssueID that AddLot and SubRoles use.
            dmo.InsertLotDisposition(lotDispo);
        }

        private void Flags(bool ocap, bool peRequired, int responsibilityIssueID)
        {
            lotDispo.DispositionByOCAP = ocap;
            lotDispo.PERequired = peRequired;
            lotDispo.ResponsibilityIssueID = responsibilityIssueID;
            // The three routing flags are saved together, so each test sets all of them
            // explicitly.
            new LotDispositionDMO().UpdateLotDisposition(lotDispo);
        }

        /// <summary>
        /// A lot of the disposition; a status other than 0 is also set the way the lots grid sets it.
        /// </summary>
        private void AddLot(string family, string gen, string location, int wafers, int status = 0, string description = "")
        {
            // The lot number is "R" plus 8 random hex digits, so lots of different tests do not
            // collide.
            var lot = new Lot
            {
                LotNumber = "R" + Guid.NewGuid().ToString("N").Substring(0, 8), IssueID = lotDispo.IssueID, ProductFamily = family,
                Gen = gen, Location = location, WaferCount = wafers, Description = description
            };
            // The returned ID is stored so that the status update below can find the lot.
            lot.LotID = dmo.InsertLot(lot, false);
            if (status != 0)
            {
                lot.LotStatusOption.LotStatusOptionID = status;
                new LotDispositionDMO().UpdateLotDispoLot(lot);
            }
        }

        /// <summary>
        /// The sub-roles of the clause, in alphabetical order (lots come in no set order).
        /// </summary>
        private List<string> SubRoles()
        {
            // The clause must begin with "(". For example, "('Probe', 'Fab')" is stripped of its
            // parentheses, split on ", ", unquoted and sorted into Fab, Probe.
            string clause = new WorkflowDMO().GetSubRoleItems(lotDispo.IssueID, 1);
            Assert.StartsWith("(", clause);
            return clause.Trim('(', ')').Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim('\'')).OrderBy(s => s).ToList();
        }

        [Fact]
        public void AnOCAPDispositionIsRoutedByTheLocationsOfItsLotsAlone()
        {
            // PERequired and responsibility issue 1 are set as well, yet only the lot locations
            // 6400 and 2100 decide the result.
            Flags(true, true, 1);
            AddLot("HEXFET", "7", "6400", 25);
            AddLot("HEXFET", "7", "2100", 25);

            Assert.Equal(new[] { "Fab", "Probe" }, SubRoles());
        }

        [Fact]
        public void AFabIssueAddsItsResponsibilityIssueAndTheYieldEngineerOfEachFamily()
        {
            // Here responsibility issue 1 contributes Litho, and the HEXFET-7 lot adds its yield
            // engineer.
            Flags(false, false, 1);
            AddLot("HEXFET", "7", "4200", 24);

            Assert.Equal(new[] { "Fab", "Litho", "YE HEXFET" }, SubRoles());
        }

        [Fact]
        public void ScrapBelowProbeNeedsEngineeringAndScrapAtProbeNeedsIntegration()
        {
            Flags(false, false, 0);
            AddLot("HEXFET", "7", "2100", 24, 2);
            Assert.Equal(new[] { "Engineering", "Fab" }, SubRoles());

            // Adding a scrapped IGBT-5 lot at 6600 brings in Integration / YE, Probe and YE IGBT,
            // while YE HEXFET must be absent.
            AddLot("IGBT", "5", "6600", 25, 2);
            var subRoles = SubRoles();
            Assert.Contains("YE IGBT", subRoles);
            Assert.Contains("Integration / YE", subRoles);
            Assert.Contains("Probe", subRoles);
            Assert.DoesNotContain("YE HEXFET", subRoles);
        }

        [Fact]
        public void MALotsNeedTheMAYieldEngineerAndProductEngineer()
        {
            Flags(false, true, 0);
            // The MA in the lot description brings in the PE_IGBT_MA-5 sub-role next to YE IGBT.
            AddLot("IGBT", "5", "6400", 25, 1, "IG,1200V,MA,TRENCH");

            var subRoles = SubRoles();
            Assert.Contains("YE IGBT", subRoles);
            Assert.Contains("PE_IGBT_MA-5", subRoles);
        }

        [Fact]
        public void DieBankLotsNeedEveryDepartmentAndMSuffixLotsTheirOwnSubRole()
        {
            Flags(false, false, 0);
            AddLot("HEXFET", "8", "QDB", 0, 4);

            var subRoles = SubRoles();
            // Subset means every returned sub-role must be one of the listed ones.
            Assert.Subset(new HashSet<string>(subRoles), new HashSet<string> { "Engineering", "Fab", "Probe", "Quality", "QDB", "M_Suffix", "YE HEXFET" });
        }

        [Fact]
        public void AFamilyWithoutAYieldEngineerStopsTheRouting()
        {
            Flags(false, false, 0);
            AddLot("MOSFET", "1", "4200", 25);

            // MOSFET-1 has no seeded yield engineer, so GetSubRoleItems throws with exactly this
            // message.
            Assert.Equal("Missing YE for family/gen: MOSFET-1", Assert.ThrowsAny<Exception>(() => SubRoles()).Message);
        }
    }
}
