using System.Data;
using TelvaVan;
using Xunit;

namespace Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Builds a two-column string table from alternating link and name values, so rows must
        /// hold an even number of items.
        /// </summary>
        private static DataTable Table(params object[] rows)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("link", typeof(string));
            dt.Columns.Add("name", typeof(string));
            for (int i = 0; i < rows.Length; i += 2)
                dt.Rows.Add(rows[i], rows[i + 1]);
            return dt;
        }

        [Fact]
        public void MergeDataTableChanges_UpdatesMatchedRowsAndAddsTheOthers()
        {
            DataTable target = Table("1", "Adams", "2", "Baker");
            DataTable source = Table("2", "Brown", "", "Clark", "7", "Dunn");

            // Key 2 is updated in place and key 1 is left alone. The empty key and key 7, which
            // have no match, are appended, giving 2 + 2 = 4 rows.
            Utility.MergeDataTableChanges(target, source, "link");

            Assert.Equal(4, target.Rows.Count);
            Assert.Equal("Adams", target.Select("link='1'")[0]["name"]);
            Assert.Equal("Brown", target.Select("link='2'")[0]["name"]);
            Assert.Single(target.Select("name='Clark'"));
            Assert.Single(target.Select("name='Dunn'"));
        }

        [Fact]
        public void MergeDataTableChanges_RefusesAKeyThatIsNotUnique()
        {
            DataTable target = Table("1", "Adams", "1", "Allen");
            // Key 1 appears twice in the target, so the merge throws ApplicationException rather
            // than picking one row.
            Assert.Throws<System.ApplicationException>(() => Utility.MergeDataTableChanges(target, Table("1", "Avery"), "link"));
        }

        [Fact]
        public void Replace_SwapsEveryOccurrenceForAValueOfAnotherLength()
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes("a--b--c");
            // The replacement is shorter than the pattern, so the array is rebuilt through ref.
            // The return value counts the replacements, here 2.
            int count = Utility.Replace(ref data, System.Text.Encoding.ASCII.GetBytes("--"), System.Text.Encoding.ASCII.GetBytes("+"));
            Assert.Equal(2, count);
            Assert.Equal("a+b+c", System.Text.Encoding.ASCII.GetString(data));
        }

        [Fact]
        public void IndexOf_FindsThePatternFromTheStartGiven()
        {
            byte[] data = { 1, 2, 3, 1, 2, 3 };
            Assert.Equal(0, Utility.IndexOf(data, new byte[] { 1, 2 }));
            // Starting at index 1 skips the match at 0 and finds the one at 3. An absent pattern
            // gives -1.
            Assert.Equal(3, Utility.IndexOf(data, new byte[] { 1, 2 }, 1));
            Assert.Equal(-1, Utility.IndexOf(data, new byte[] { 3, 2 }));
        }

        [Fact]
        public void Stuff_OverwritesInPlaceAndRefusesAnotherLength()
        {
            byte[] data = { 1, 2, 3, 4 };
            // Start 1 and length 2 overwrite positions 1 and 2 in place. A replacement of another
            // length than the span throws.
            Utility.Stuff(ref data, 1, 2, new byte[] { 8, 9 });
            Assert.Equal(new byte[] { 1, 8, 9, 4 }, data);
            Assert.Throws<System.ApplicationException>(() => Utility.Stuff(ref data, 0, 2, new byte[] { 1 }));
        }
    }
}
