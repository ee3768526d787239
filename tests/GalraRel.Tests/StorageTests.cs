/*
 * Writes two messages through ISOStorage and reads each back, the second through a new instance.
 */
using GalraRel.Storage;
using Xunit;

namespace GalraRel.Tests
{
    public class StorageTests
    {
        [Fact]
        public void GetData_ReturnsTheLastMessageWritten()
        {
            var storage = new ISOStorage();

            Assert.True(storage.WriteData("first message, which is the longer one"));
            Assert.Equal("first message, which is the longer one", storage.GetData());

            // The shorter second message must come back exactly, with no leftover text from the
            // longer first one.
            Assert.True(storage.WriteData("second"));
            Assert.Equal("second", new ISOStorage().GetData());
        }
    }
}
