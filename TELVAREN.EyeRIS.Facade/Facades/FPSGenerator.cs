/*
 * Measures how often the tracked blob moves to a new whole-pixel position in each second. Every
 * `BlobMove` event feeds the blob centre into `Push`, which counts a frame only when the rounded
 * position differs from the previous one. The count is rolled over into `Fps` both by a one-second
 * timer and by `Push` itself once a second has passed since the last rollover, so a value is
 * published even when no moves arrive.
 */
using System;
using System.Timers;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    public class FPSGenerator
    {
        /// <summary>
        /// Previous position, compared against the next one. It is null until the first `Push`, so
        /// that first call never counts.
        /// </summary>
        EVector Buffer;
        int FrameCount;
        System.DateTime Stamp;
        Timer Clock;

        /// <summary>
        /// The moves counted in the last second.
        /// </summary>
        public int Fps;

        public FPSGenerator(IBlobEmitter emitter)
        {
            Stamp = System.DateTime.Now;
            emitter.BlobMove += new BlobEventHandler(emitter_BlobMove);
            // `System.Timers.Timer` raises `Elapsed` on a pool thread, so the rollover can run
            // alongside `Push`.
            Clock = new Timer() { Interval = 1000 };
            Clock.Elapsed += delegate
            {
                Fps = FrameCount;
                FrameCount = 0;
                Stamp = System.DateTime.Now;
            };
            Clock.Start();
        }

        void emitter_BlobMove(object sender, BlobEventArgs args)
        {
            Push(args.Blob.Center);
        }

        public void Push(EVector pos)
        {
            if (Buffer != null)
            {
                // Positions are compared after rounding each coordinate. Example: a move from
                // (10.4, 5) to (10.6, 5) rounds to 10 and 11, so it counts, while a move from
                // (10.1, 5) to (10.4, 5) does not.
                if (Math.Round(pos.X) != Math.Round(Buffer.X) || Math.Round(pos.Y) != Math.Round(Buffer.Y))
                {
                    FrameCount++;
                }
            }
            Buffer = pos;
            double delta = (System.DateTime.Now - Stamp).TotalMilliseconds;
            if (delta >= 1000)
            {
                Fps = FrameCount;
                FrameCount = 0;
                Stamp = System.DateTime.Now;
            }
        }
    }
}
