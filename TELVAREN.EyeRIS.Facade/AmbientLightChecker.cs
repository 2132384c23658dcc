/*
 * Checks for ambient-light disturbance by watching whether the emitter reports any on-screen blob
 * while nothing should be touching. The constructor subscribes to `RawBlobs`, and the handler
 * raises the `IsBlob` flag whenever the first blob of a batch lies inside the screen. `Start` runs
 * a timed polling loop that clears that flag at fixed points and reports a disturbance only if a
 * blob is still flagged at the last tick. When `UseCbgs` is set, the setting is switched off for
 * the duration of the check and switched back on afterwards.
 */
using System;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Helpers;

namespace TELVAREN.EyeRIS.Facade
{
    public interface IProgressIndicator
    {
        void SetProgress(int p);
        void SetTitle(string title);
        void Execute(Delegate d);
    }

    public class AmbientLightChecker
    {
        IBlobEmitter Emitter;
        IProgressIndicator Progress;
        /// <summary>
        /// Set from the emitter's event thread by `Emitter_RawBlobs` and cleared by the polling
        /// loop in `Start`.
        /// </summary>
        Boolean IsBlob = false;
        bool NoDisturbance = true;
        int ScreenWidth, ScreenHeight;

        public AmbientLightChecker(IBlobEmitter emitter, IProgressIndicator progress, int screenWidth, int screenHeight)
        {
            this.Progress = progress;
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
            Emitter = emitter;
            emitter.RawBlobs += new BlobEventHandler(Emitter_RawBlobs);
            progress.SetTitle("Status");
        }

        /// <summary>
        /// Only the first blob of each batch is examined. A null argument, a null list, an empty
        /// list or a null first entry leaves the flag unchanged.
        /// </summary>
        void Emitter_RawBlobs(object sender, BlobEventArgs args)
        {
            // filter the blob
            if (args != null && args.BlobList != null && args.BlobList.Count > 0 && args.BlobList[0] != null)
            {
                if (!args.BlobList[0].IsOutOfScreen(ScreenWidth, ScreenHeight))
                {
                    IsBlob = true;
                }
            }

        }

        public bool Start()
        {
            Console.WriteLine("Checking disturbance");
            // Remembers whether `UseCbgs` was on, so that it is restored and the engine updated
            // again only in that case.
            bool cbgsFlag = false;
            if (GlobalSettings.GetInstance().UseCbgs)
            {
                GlobalSettings.GetInstance().UseCbgs = false;
                Emitter.UpdateEngineParams(true);
                cbgsFlag = true;
            }
            if (Emitter != null)
            {
                IsBlob = false;
                NoDisturbance = true;

                // The loop runs 80 ticks of 10 ms each, plus a 1 s pause at tick 30 or 50 when a
                // blob is flagged there. Blobs seen up to tick 25 are discarded each tick. A blob
                // at ticks 26 to 29 is cleared at 30, and one at 31 to 49 is cleared at 50. A blob
                // flagged from tick 51 on stays set until tick 79 and makes the result false.
                for (int x = 0; x < 80; x++)
                {
                    if (IsBlob)
                    {

                        if (x == 79)
                        {
                            NoDisturbance = false;
                            IsBlob = false;
                        }

                        if (x == 50)
                        {
                            IsBlob = false;
                            Thread.Sleep(1000);
                        }
                        else if (x == 30)
                        {
                            IsBlob = false;
                            Thread.Sleep(1000);
                        }
                        else if (x <= 25)
                            IsBlob = false;

                    }
                    Thread.Sleep(10);
                }
                Console.WriteLine("No Disturbance found: " + NoDisturbance);
                if (cbgsFlag)
                {
                    GlobalSettings.GetInstance().UseCbgs = true;
                    Emitter.UpdateEngineParams(true);
                }
                return NoDisturbance;
            }
            else
            {
                throw new ApplicationException("Emitter is null!");
            }
        }
    }
}
