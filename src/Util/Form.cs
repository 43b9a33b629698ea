/*
 * Corrects a window rectangle during a resize so the client area keeps a 16:9 ratio and is at
 * least 960 by 540, then expands it with AdjustWindowRectEx.
 */
using System.Windows.Forms;

namespace AllaTor.Util
{
    static class Form
    {
        private const int GWL_STYLE = -16;

        internal static void AdjustWindowRect(System.Windows.Forms.Form form, int exStyle, int minWidth, int minHeight, ref Windows.RECT rect, int WParam)
        {
            // Adjusting a 200 by 200 client rectangle and then subtracting 200 leaves only the
            // frame that the window style adds around the client area.
            Windows.RECT adjRect = new Windows.RECT();
            adjRect.Left = 0;
            adjRect.Top = 0;
            adjRect.Right = 200;
            adjRect.Bottom = 200;
            int style = Windows.API.GetWindowLongW( form.Handle, GWL_STYLE);
            Windows.API.AdjustWindowRect( ref adjRect, style, false );
            adjRect.Right -= 200;
            adjRect.Bottom -= 200;
            int width = rect.Width;
            int height = rect.Height;
            width -= adjRect.Width;
            height -= adjRect.Height;
            
            // A nonzero dir (WParam % 3) sets height from width, otherwise width from height.
            // Example: WParam 8 gives dir 2 and type 2, so a 1600-wide client wants height 900; at
            // 880, Bottom grows by 20.
            int type = WParam / 3;
            int dir  = WParam % 3;
            if(dir != 0)
            {
                int diff = (int)(width/ (16.0 / 9.0) - height);
                if( type == 1 )
                {
                    rect.Top -= diff;
                }
                else
                {
                    rect.Bottom += diff;
                }
            }
            else
            {
                int diff = (int)(height * (16.0 / 9.0) - width);
                if( dir == 1 )
                {
                    rect.Left -= diff;
                }
                else
                {
                    rect.Right += diff;
                }
            }
            
            // A client smaller than 960 by 540 is reset to that size plus the frame, keeping Left
            // and Top.
            if(rect.Width - adjRect.Width < 960 || rect.Height - adjRect.Height < 540)
            {
                rect.Right = rect.Left + 960 + adjRect.Width;
                rect.Bottom = rect.Top + 540 + adjRect.Height;
            }
            
            Windows.API.AdjustWindowRectEx( ref rect, (int)form.FormBorderStyle, false, exStyle );
        }
    }
}
