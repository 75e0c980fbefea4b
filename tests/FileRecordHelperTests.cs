/*
 * xUnit tests that write records through the helper and read them back, covering a round trip,
 * refusal of unreadable files, the extension rule and the rule that writes follow the next index.
 * xUnit builds a new class instance per test, so each test gets its own temporary directory, and
 * Dispose removes it afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace Gardenor.Common.Helpers.Tests
{
    public class FileRecordHelperTests : IDisposable
    {
        public struct Information
        {
            public int Id;
            public double Scale;
        }

        public struct Frame
        {
            public int Number;
            public double Value;
        }

        /// <summary>
        /// Created per test instance, so files from different tests never share a directory.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete also removes the record files the test wrote.
            Directory.Delete(this.directory, true);
        }

        /// <summary>
        /// Writes a record of the given frame count and gives its path.
        /// </summary>
        private string WriteRecord(string name, string extension, int frames)
        {
            string path = Path.Combine(this.directory, name);
            // Each frame i gets Number i and Value i * 1.5, and Information is fixed at Id 7,
            // Scale 0.5; tests check these values.
            using (FileRecordHelper<Information, Frame> writer = new FileRecordHelper<Information, Frame>(extension))
            {
                writer.Open(path, FileAccess.Write);
                writer.Information = new Information { Id = 7, Scale = 0.5 };
                for (int i = 0; i < frames; ++i)
                {
                    writer.WriteNext(new Frame { Number = i, Value = i * 1.5 });
                }
            }
            return path;
        }

        [Fact]
        public void RecordReadsBackAsWritten()
        {
            DateTime before = DateTime.Now;
            string path = Path.Combine(this.directory, "record.dat");
            using (FileRecordHelper<Information, Frame> writer = new FileRecordHelper<Information, Frame>("dat"))
            {
                writer.Open(path, FileAccess.Write);
                writer.Information = new Information { Id = 7, Scale = -2.25 };
                writer.WriteNext(new Frame { Number = 0, Value = 1.5 });
                writer.WriteNext(new Frame { Number = 1, Value = -3.0 });
                // Index 2 is the next index after two WriteNext calls, so this write is accepted,
                // unlike the skips in the last test.
                writer.Write(2, new Frame { Number = 2, Value = 4.75 });
            }

            // 48-byte header (32 + 16 for Information), then 3 frames of 16 bytes.
            Assert.Equal(48 + 3 * 16, new FileInfo(path).Length);

            using (FileRecordHelper<Information, Frame> reader = new FileRecordHelper<Information, Frame>("dat"))
            {
                reader.Open(path, FileAccess.Read);
                Assert.Equal(7, reader.Information.Id);
                Assert.Equal(-2.25, reader.Information.Scale);
                Assert.Equal(3, reader.FrameCount);
                Assert.InRange(reader.CreateDateTime, before, DateTime.Now);

                Frame frame;
                // Reads all three frames in sequence and checks that the numbers come back in
                // write order.
                for (int i = 0; i < 3; ++i)
                {
                    reader.ReadNext(out frame);
                    Assert.Equal(i, frame.Number);
                }
                // Reads by index in the order 2, 0, 1, after the sequential pass has reached the
                // end.
                reader.Read(2, out frame);
                Assert.Equal(4.75, frame.Value);
                reader.Read(0, out frame);
                Assert.Equal(1.5, frame.Value);
                reader.Read(1, out frame);
                Assert.Equal(-3.0, frame.Value);
            }
        }

        [Fact]
        public void BadFilesAreRefused()
        {
            string good = this.WriteRecord("good.dat", "dat", 2);
            // This file is written through a helper constructed with "bin", so the "dat" reader is
            // expected to refuse it.
            string other = this.WriteRecord("other.bin", "bin", 2);

            string cut = Path.Combine(this.directory, "cut.dat");
            byte[] bytes = File.ReadAllBytes(good);
            // Dropping the last byte leaves 79 of the 80 bytes (48 + 2 * 16), which is no longer a
            // header plus whole frames.
            File.WriteAllBytes(cut, bytes[..^1]);

            string shortFile = Path.Combine(this.directory, "short.dat");
            // Keeps 47 bytes, one fewer than the 48-byte header.
            File.WriteAllBytes(shortFile, bytes[..47]);

            using (FileRecordHelper<Information, Frame> reader = new FileRecordHelper<Information, Frame>("dat"))
            {
                // Assert.Throws matches the exact type, so these opens must throw a plain
                // Exception, not a subclass.
                Assert.Throws<Exception>(() => reader.Open(other, FileAccess.Read));
                Assert.Throws<Exception>(() => reader.Open(cut, FileAccess.Read));
                Assert.Throws<Exception>(() => reader.Open(shortFile, FileAccess.Read));

                // The same reader still opens a good file after three failed opens.
                reader.Open(good, FileAccess.Read);
                Assert.Equal(2, reader.FrameCount);
                Assert.Equal(7, reader.Information.Id);
            }
        }

        [Fact]
        public void ExtensionIsUpToThreeLettersOrDigitsOfEitherCase()
        {
            string path = this.WriteRecord("case.dat", "dat", 1);
            // An uppercase extension reads a file written with "dat", so the extension comparison
            // ignores case.
            using (FileRecordHelper<Information, Frame> reader = new FileRecordHelper<Information, Frame>("DAT"))
            {
                reader.Open(path, FileAccess.Read);
                Assert.Equal(1, reader.FrameCount);
            }

            Assert.Throws<ArgumentException>(() => new FileRecordHelper<Information, Frame>("data"));
            Assert.Throws<ArgumentException>(() => new FileRecordHelper<Information, Frame>("d.t"));
        }

        [Fact]
        public void WriteAtAnotherIndexThanTheNextThrows()
        {
            using (FileRecordHelper<Information, Frame> writer = new FileRecordHelper<Information, Frame>("dat"))
            {
                writer.Open(Path.Combine(this.directory, "skip.dat"), FileAccess.Write);
                writer.WriteNext(new Frame());
                // After one frame the next index is 1, so skipping ahead to index 2 throws.
                Assert.Throws<NotImplementedException>(() => writer.Write(2, new Frame()));
                // Rewriting an index that was already written throws as well.
                Assert.Throws<NotImplementedException>(() => writer.Write(0, new Frame()));
            }
        }
    }
}
