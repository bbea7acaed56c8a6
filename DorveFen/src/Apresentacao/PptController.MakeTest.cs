using System.Runtime.InteropServices;

namespace DorveFen.Apresentacao;

public sealed partial class PptController : IDisposable
{
    // Teste rápido: gera um .pptx com vídeo embutido e exporta como PDF.
    public static void MakeTest(string outDir, string video)
    {
        dynamic app = CreateApp(out bool quitWhenDone);
        dynamic pres = app.Presentations.Add(msoFalse); // sem janela
        try
        {
            // 960 × 540 points is a 16:9 slide (960 / 540 ≈ 1.78).
            pres.PageSetup.SlideWidth  = 960f;
            pres.PageSetup.SlideHeight = 540f;

            // Slide 1 — título.
            Title(pres, 1, 0x402010, "DorveFen • PPT → Spout", "Slide 1 – título");
            // Slide 2 — transição.
            dynamic s2 = Title(pres, 2, 0x1010C0, "Slide 2 – transição Fade", "Entrou com Fade suave de 2 s");
            s2.SlideShowTransition.EntryEffect = 3849; // fade suave
            s2.SlideShowTransition.Duration = 2f;
            // Slide 3 — animação de entrada.
            dynamic s3 = Title(pres, 3, 0x206010, "Slide 3 – animação de entrada", "Círculo voa da esquerda (2 s)");
            s3.SlideShowTransition.EntryEffect = 3849; // fade suave
            s3.SlideShowTransition.Duration = 0.5f;
            dynamic circ = s3.Shapes.AddShape(9, 380f, 170f, 200f, 200f); // oval
            circ.Fill.ForeColor.RGB = 0x00D0FF;
            dynamic seq = s3.TimeLine.MainSequence.AddEffect(circ,
                2,  // fly in
                0,  // sem níveis
                3); // após o anterior
            seq.EffectParameters.Direction = 4; // da esquerda
            seq.Timing.Duration = 2f;
            // The circle starts 0.5 s late and flies for 2 s, settling 2.5 s after its trigger.
            seq.Timing.TriggerDelayTime = 0.5f;
            // Slide 4 — vídeo embutido.
            dynamic s4 = Title(pres, 4, 0x101010, "Slide 4 – vídeo embutido", null);
            s4.SlideShowTransition.EntryEffect = 3849; // fade suave
            s4.SlideShowTransition.Duration = 0.5f;
            // LinkToFile false and SaveWithDocument true store the video inside the presentation instead
            // of linking to the source path.
            dynamic vid = s4.Shapes.AddMediaObject2(video, msoFalse, msoTrue, 160f, 110f, 640f, 360f);
            // Office booleans use -1 for true and 0 for false.
            vid.AnimationSettings.PlaySettings.PlayOnEntry = msoTrue; // toca sozinho no slide
            vid.AnimationSettings.PlaySettings.LoopUntilStopped = msoTrue;
            vid.AnimationSettings.PlaySettings.HideWhileNotPlaying = msoFalse;

            string pptPath = System.IO.Path.Combine(outDir, "teste.pptx");
            string pdfPath = System.IO.Path.Combine(outDir, "teste.pdf");
            pres.SaveAs(pptPath, 24);
            pres.SaveAs(pdfPath, 32);
            Console.WriteLine($"ok: {pptPath} | {pdfPath} | slides={pres.Slides.Count} | vídeo={vid.MediaType}");
        }
        finally
        {
            // Close and release the presentation before releasing the application object.
            pres.Close();
            Marshal.FinalReleaseComObject(pres);
            // Quit only if this call started the program and no other presentations remain open,
            // so a user's own session is left running.
            if (quitWhenDone && (int)app.Presentations.Count == 0) app.Quit();
            Marshal.FinalReleaseComObject(app);
        }
    }
}
