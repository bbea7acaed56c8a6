/*
 * Builds a one-slide 960x540 presentation through late-bound PowerPoint COM, with the video
 * filling the slide and looping on entry, then saves it to outFile. The presentation is always
 * closed and released afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace DorveFen.Apresentacao
{
    public sealed partial class PptController : IDisposable
    {
        /// <summary>Gera pptx de 1 slide com um video embarcado.</summary>
        public static void MakeAv(string outFile, string video)
        {
            dynamic app = CreateApp(out var launched);
            // Created before the try, so the finally only runs once a presentation exists.
            dynamic pres = app.Presentations.Add(msoFalse);
            try
            {
                pres.PageSetup.SlideWidth  = 960f;
                pres.PageSetup.SlideHeight = 540f;
                dynamic slide = pres.Slides.Add(1, 12); // blank
                // The media shape spans the whole slide, from 0,0 to 960x540 points.
                dynamic shape = slide.Shapes.AddMediaObject2(video, msoFalse, msoTrue, 0f, 0f, 960f, 540f);
                shape.AnimationSettings.PlaySettings.PlayOnEntry = msoTrue;
                shape.AnimationSettings.PlaySettings.LoopUntilStopped = msoTrue;
                dynamic main = slide.TimeLine.MainSequence;
                // COM collections are 1-based, so indices run from 1 through Count inclusive.
                for (int i = 1; i <= (int)main.Count; i++)
                    main.Item(i).Timing.TriggerType = 2; // sem clique entre passos
                pres.SaveAs(outFile, 24);
                Console.WriteLine("ok: " + outFile);
            }
            finally
            {
                pres.Close();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pres);
                // Quits only an instance this call started, and only when it holds no other
                // presentations.
                if (launched) { if ((int)app.Presentations.Count == 0) app.Quit(); }
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app);
            }
        }
    }
}
