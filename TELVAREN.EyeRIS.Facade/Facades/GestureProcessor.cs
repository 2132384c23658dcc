/*
 * Turns blob gestures into launches of external helper programs found under SDK/IntelliSpace in
 * the current working directory. Both `BlobDown` and `BlobMove` go to the same handler, and
 * `BlobUp` resets the state. Once a swipe or erase gesture fires, `IsGesture` blocks further
 * launches until the blob is lifted, so each touch triggers at most one of those programs. An
 * erase gesture also sets `IsEraser`. The next event with any other gesture value while not
 * latched then launches the pen program once and clears that flag.
 */
using System.Diagnostics;
using System.IO;


namespace TELVAREN.EyeRIS.Facade.Facades
{
    public class GestureProcessor
    {
        bool IsEraser;
        bool IsGesture;

        public GestureProcessor(IBlobEmitter emitter)
        {
            emitter.BlobDown += new BlobEventHandler(emitter_BlobDown);
            emitter.BlobMove += new BlobEventHandler(emitter_BlobDown);
            emitter.BlobUp += new BlobEventHandler(emitter_BlobUp);
        }

        void emitter_BlobUp(object sender, BlobEventArgs args)
        {
            IsGesture = false;
        }


        void emitter_BlobDown(object sender, BlobEventArgs args)
        {
            if (!IsGesture)
            {
                switch (args.Blob.Gesture)
                {
                    case BlobGesture.DOWNGSWIPE:
                        IsGesture = true;
                        // The started process keeps running; only the returned `Process` handle is
                        // released. `Start` can return null, which the `?.` handles.
                        Process.Start(Directory.GetCurrentDirectory() + "/SDK/IntelliSpace/IntelliSpace_SDK_ToDesktop.exe")?.Dispose();
                        break;
                    case BlobGesture.UPGSWIPE:
                        IsGesture = true;
                        Process.Start(Directory.GetCurrentDirectory() + "/SDK/IntelliSpace/IntelliSpace_SDK_ToCanvas.exe")?.Dispose();
                        break;
                    case BlobGesture.RIGHTGSWIPE:
                        IsGesture = true;
                        Process.Start(Directory.GetCurrentDirectory() + "/SDK/IntelliSpace/IntelliSpace_SDK_EraseAll.exe")?.Dispose();
                        break;
                    case BlobGesture.ERASE:
                        IsGesture = true;
                        Process.Start(Directory.GetCurrentDirectory() + "/SDK/IntelliSpace/IntelliSpace_SDK_Eraser.exe")?.Dispose();
                        IsEraser = true;
                        break;
                    // Covers `NONE`, `PEN`, `FINGER` and any value not listed. This path does not
                    // set `IsGesture`, so it can run on every event.
                    default:
                        if(this.IsEraser)
                        {
                            IsEraser = false;
                            Process.Start(Directory.GetCurrentDirectory() + "/SDK/IntelliSpace/IntelliSpace_SDK_Pen.exe")?.Dispose();
                        }
                        break;
                    
                }
            }
        }
    }
}
