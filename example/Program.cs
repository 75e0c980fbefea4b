/*
 * Writes the path in the first argument as a record with one frame per remaining argument, then
 * reopens it to print its information, frame count, creation time and frames. The frame count and
 * sum are accumulated in a local Summary while writing. For arguments "out 1.5 2" it stores two
 * frames with Count=2 and Sum=3.5.
 */
using System;
using System.Globalization;
using System.IO;
using Gardenor.Common.Helpers;

namespace Gardenor.Common.Helpers.Example
{
    /// <summary>
    /// The record's information: how many numbers were given and their sum.
    /// </summary>
    public struct Summary
    {
        public int Count;
        public double Sum;
    }

    /// <summary>
    /// One frame: one number.
    /// </summary>
    public struct Sample
    {
        public double Value;
    }

    /// <summary>
    /// Writes FILE as a record with one frame per NUMBER, then reads it back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Summary summary = new Summary();

            using (FileRecordHelper<Summary, Sample> writer = new FileRecordHelper<Summary, Sample>("smp"))
            {
                writer.Open(args[0], FileAccess.Write);
                for (int i = 1; i < args.Length; ++i)
                {
                    Sample sample = new Sample();
                    // InvariantCulture makes "1.5" parse the same on every machine locale; a
                    // malformed number throws FormatException partway through the writes.
                    sample.Value = double.Parse(args[i], CultureInfo.InvariantCulture);
                    writer.WriteNext(sample);
                    summary.Count++;
                    summary.Sum += sample.Value;
                }
                // Set once all frames are summed, before the using block disposes the writer.
                writer.Information = summary;
            }

            using (FileRecordHelper<Summary, Sample> reader = new FileRecordHelper<Summary, Sample>("smp"))
            {
                reader.Open(args[0], FileAccess.Read);
                Console.WriteLine("Information: Count={0} Sum={1}", reader.Information.Count, reader.Information.Sum.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("FrameCount: {0}", reader.FrameCount);
                Console.WriteLine("CreateDateTime: {0:yyyy-MM-dd HH:mm:ss}", reader.CreateDateTime);

                Sample frame;
                // Stops one short of the last frame so the last one can be read by index below;
                // with zero frames the condition 0 < -1 is false at once.
                for (int i = 0; i < reader.FrameCount - 1; ++i)
                {
                    reader.ReadNext(out frame);
                    Console.WriteLine("Frame {0}: {1}", i, frame.Value.ToString(CultureInfo.InvariantCulture));
                }
                // Guards the index read, since FrameCount - 1 would be -1 for an empty record.
                if (reader.FrameCount > 0)
                {
                    reader.Read(reader.FrameCount - 1, out frame);
                    Console.WriteLine("Frame {0} (by index): {1}", reader.FrameCount - 1, frame.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
