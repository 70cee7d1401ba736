using System;
using System.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataLayer.Tests
{
    public class CommonDBMethodsTests
    {
        [Fact]
        public void FormatsValuesForSql()
        {
            DateTime date = new DateTime(2024, 3, 5, 7, 8, 9, 123);

            Assert.Equal("2024-03-05 07:08:09", CommonDBMethods.DateTimeToString(true, date));
            Assert.Equal("2024-3-5 7:8:9", CommonDBMethods.DateTimeToString(false, date));
            Assert.Equal("2024-03-05 07:08:09.123", CommonDBMethods.DateTimeToString(date));
            Assert.Equal("2024-03-05", CommonDBMethods.DateTimeToStringDate(date));
            Assert.Equal("05-03-2024", CommonDBMethods.DateTimeToStringDatePortuguese(date));
            DateTime now = DateTime.ParseExact(CommonDBMethods.DateTimeNowToString(), "yyyy-MM-dd HH:mm:ss.fff", null);
            Assert.InRange((DateTime.Now - now).TotalSeconds, 0, 60);
            Assert.Equal(1, CommonDBMethods.BoolToInt(true));
            Assert.Equal(0, CommonDBMethods.BoolToInt(false));
        }

        [Fact]
        public void ContainColumnLooksUpTheTablesColumns()
        {
            DataTable table = new DataTable();
            table.Columns.Add("plate");

            Assert.True(CommonDBMethods.ContainColumn("plate", table));
            Assert.False(CommonDBMethods.ContainColumn("imageName", table));
        }

        [Fact]
        public void Md5HashesAndVerifiesIgnoringCase()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CommonDBMethods.getMd5Hash("abc"));
            Assert.True(CommonDBMethods.verifyMd5Hash("abc", "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(CommonDBMethods.verifyMd5Hash("abd", "900150983cd24fb0d6963f7d28e17f72"));
        }
    }
}
