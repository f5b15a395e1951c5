/*
 * Checks a fixed-capacity byte ring buffer and an edit-distance function on their edge cases.
 */
using System.Text;
using LansaLix;
using Xunit;

namespace Program.Tests
{
    public class UtilityRulesTests
    {
        [Fact]
        public void CircularBufferKeepsOnlyTheNewestBytesAcrossTheWrap()
        {
            var buffer = new CircularBufferBytes(4);
            buffer.Append("ab");
            // Six bytes into capacity 4 keeps only the newest four.
            buffer.Append("cdef");

            Assert.True(buffer.IsFull);
            Assert.Equal("cdef", Encoding.UTF8.GetString(buffer.ToArray()));

            buffer.Append("g");
            var dest = new byte[3];
            // After "g" the contents are "defg"; a 10-byte request into a 3-byte array copies 3,
            // oldest first.
            Assert.Equal(3, buffer.CopyTo(dest, 0, 10));
            Assert.Equal("def", Encoding.UTF8.GetString(dest));
        }

        [Fact]
        public void CircularBufferOfNoCapacityIgnoresAppends()
        {
            var buffer = new CircularBufferBytes(-3);
            buffer.Append("abc");
            Assert.True(buffer.IsEmpty);
            Assert.Empty(buffer.ToArray());
        }

        [Theory]
        [InlineData("kitten", "sitting", 3)]
        [InlineData("sitting", "kitten", 3)]
        [InlineData(null, "abc", 3)]
        [InlineData("", "", 0)]
        public void LevenshteinDistanceCountsEdits(string a, string b, int expected)
        {
            Assert.Equal(expected, StringMetric.LevenshteinDistance(a, b));
        }
    }
}
