/*
 * Checks that BudgetExpenseApplyDTO unpacks its two packed strings into lists: DetailData rows are
 * split on §§ with fields split on ∝, and ApplyData records are split on ※※ and read back as
 * key/value pairs.
 */
using System.Linq;
using BudgetManageLib;
using Xunit;

namespace BudgetManageLib.Tests
{
    public class BudgetExpenseApplyDTOTests
    {
        [Fact]
        public void DetailGridAndApplyDataAreSplitIntoRecords()
        {
            // In the first row the fields run code, name, 1000, 800, 300.5, 0, note. The asserts
            // tie 800 to CanApplyMoney and 300.5 to ApplyMoney, and the second row's sixth field,
            // 1, to IsOtherSubject.
            BudgetExpenseApplyDTO dto = new BudgetExpenseApplyDTO
            {
                TaskID = 7,
                DetailData = "660101∝办公费∝1000∝800∝300.5∝0∝笔§§660102∝差旅费∝500∝500∝100∝1∝",
                ApplyData = "{SubjectCode:'660101',M3:300.5}※※{SubjectCode:'660102',M3:100}"
            };

            var details = dto.ExpenseApplyDetailList;
            Assert.Equal(2, details.Count);
            Assert.Equal("660101", details[0].SubjectCode);
            Assert.Equal(300.5M, details[0].ApplyMoney);
            Assert.Equal(800M, details[0].CanApplyMoney);
            Assert.Equal(1, details[1].IsOtherSubject);
            // Every row takes its TaskID from the DTO, since DetailData carries none.
            Assert.Equal(new[] { 7, 7 }, details.Select(d => d.TaskID));
            Assert.Equal(new[] { 1, 3 }, details.Select(d => d.TermID));

            var records = dto.ApplyDataRecordList;
            Assert.Equal(2, records.Count);
            Assert.Equal("660101", records[0]["SubjectCode"]);
            // Record values come back as strings, so 300.5 is compared as text.
            Assert.Equal("300.5", records[0]["M3"]);
        }
    }
}
