/*
 * Holds one timed on-screen comment (text, color string, numeric mode, font size, render flag) and
 * a response that wraps a list of such comments with a source string and a message. The comment
 * defaults are mode 1, font size 22 and not rendered. The color and source defaults come from
 * Resources2 calls.
 */
using System.Collections.Generic;

namespace App.Configuration
{
    public class DanmakuComment
    {
        public double Time { get => time; set => time = value; }
        #region 变量声明
        private double time;
        private string text = string.Empty;
        #endregion
        public string Text { get => text; set => text = value; }
        private string colorHex = Resources2.LocalizedStrings.HZ();
        public string ColorHex { get => colorHex; set => colorHex = value; }
        /// <summary>
        /// Mode starts at 1 and FontSize at 22 unless a caller assigns other values.
        /// </summary>
        private int mode = 1;
        public int Mode { get => mode; set => mode = value; }
        private double fontSize = 22;
        public double FontSize { get => fontSize; set => fontSize = value; }
        /// <summary>
        /// Neither class here ever sets IsRendered, so it stays false until a caller marks the
        /// comment as drawn.
        /// </summary>
        private bool isRendered = false;
        public bool IsRendered { get => isRendered; set => isRendered = value; }
    }
    public class CommentResponse
    {
        private List<DanmakuComment> items = new List<DanmakuComment>();
        public List<DanmakuComment> Items { get => items; set => items = value; }

        /// <summary>
        /// TotalCount is read from Items each time, so it follows any edit to the list or
        /// replacement of it without separate bookkeeping.
        /// </summary>
        public int TotalCount => Items.Count;
        private string source = Resources2.LocalizedStrings.Hz();
        public string Source { get => source; set => source = value; }
        private string message = string.Empty;
        public string Message { get => message; set => message = value; }
    }
}
