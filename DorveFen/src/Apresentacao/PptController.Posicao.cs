/*
 * Positions the slide-show window and advances the show through dynamic calls on _ssw and _pres;
 * Place moves either _ssw's Left/Top or TopHwnd via SetWindowPos, and Next checks View's state and
 * position before advancing.
 */
using System;
using System.Collections.Generic;

namespace DorveFen.Apresentacao;

public sealed partial class PptController : IDisposable
{
    // posiciona a janela do slide: offscreen | behind | visible | corner | "x,y" | "monitor:N"
    public void Place(string pos)
    {
        switch (pos)
        {
            case "offscreen": _ssw!.Left=-20000f; _ssw.Top=-20000f; break;
            case "corner": W.SystemParametersInfo(48u,0u,out var wa,0u); Interop.GetWindowRect(TopHwnd,out var r); int rw=r.R-r.L,rh=r.B-r.T;
                // Shifting by the window's size minus 24 leaves only a 24-pixel strip inside wa's
                // corner; a 1280-wide window at wa.L 0 gets left -1256.
                W.SetWindowPos(TopHwnd,(IntPtr)1,wa.L-rw+24,wa.T-rh+24,0,0,17u); break;
            case "behind": _ssw!.Left=0f; _ssw.Top=0f; W.SetWindowPos(TopHwnd,(IntPtr)1,0,0,0,0,19u); break; // HWND_BOTTOM
            case "visible":  _ssw!.Left=0f; _ssw.Top=0f; break;
            default:
                // Bare "monitor" or an unparsable number picks monitor 1; "monitor:2" yields ":2",
                // trimmed to "2".
                if (pos.StartsWith("monitor")){ int i = int.TryParse(pos.Length>7? pos[7..].Trim(':'):"1", out var x)? x:1; var mons=new List<Interop.RECT>();
                    W.EnumDisplayMonitors(IntPtr.Zero,IntPtr.Zero,delegate(IntPtr m,IntPtr d,ref Interop.RECT rc,IntPtr l){mons.Add(rc);return true;},IntPtr.Zero);
                    // Indexes out of range clamp to the first or last monitor.
                    var m = mons[Math.Clamp(i-1,0,mons.Count-1)]; W.SetWindowPos(TopHwnd,(IntPtr)1,m.L,m.T,0,0,17u); }
                else { var p = pos.Split(','); if (p.Length==2){ _ssw!.Left = float.Parse(p[0]); _ssw.Top = float.Parse(p[1]); } }
                break;
        }
    }
    dynamic View => _ssw!= null ? _ssw.View : null!;

    public bool Next()
    {
        // Done returns false without advancing; black is set to running before advancing.
        var v=View; var st=(int)v.State; if(st==ppSlideShowBlackScreen)v.State=ppSlideShowRunning; if(st==ppSlideShowDone)return false;
        try{ int pos=(int)v.CurrentShowPosition; int count=(int)_pres!.Slides.Count;
             try{ var config=_pres!.SlideShowSettings; if((int)config.RangeType==2 && (int)config.EndingSlide>0){ count=(int)config.EndingSlide; } }catch{}
             // On the last counted slide, false is returned only once all its click steps have
             // run; any error in these reads falls through to advancing.
             if(pos>=count){ if((int)v.GetClickIndex()>=(int)v.GetClickCount())return false; }
        }catch{}
        v.Next(); return true;
    }
}
