/*
 * Draws a grid cell as a bar for a percentage: it fills the background, then the border, then a
 * bar proportional to the value, then a centred "N%" label. DataGridViewProgressBarColumn uses it
 * as its cell template, and the download code writes ints 0 to 100 into these cells.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace XimalayaAudioDownloader
{
    class DataGridViewProgressBarCell : DataGridViewCell
    {
        // 定义进度条颜色
        protected Color ProgressBarColor = Color.MediumTurquoise;
        // 无参构造函数
        public DataGridViewProgressBarCell()
        {
            this.ValueType = typeof(int);
        }
        // 一个参数构造函数
        public DataGridViewProgressBarCell(Color progressBarColor)
        {
            this.ProgressBarColor = progressBarColor;
        }
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // 画背景
            using (SolidBrush bkg = new SolidBrush(cellStyle.BackColor))
            {
                graphics.FillRectangle(bkg, cellBounds);
            }
            // 画边框
            base.PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
            // 画进度条
            using (SolidBrush pen = new SolidBrush(ProgressBarColor))
            {
                // A null value draws as 0%. Any other value must be an int, since it is unboxed
                // directly.
                if (value == null) value = 0;
                int val = (int)value;
                // Dividing by 100 gives the bar's share of the width: 45 fills 0.45 of the cell.
                // The bar is inset 1 pixel at the top and 2 at the bottom.
                float width = val / 100f;
                graphics.FillRectangle(pen, cellBounds.X + 0, cellBounds.Y + 1, cellBounds.Width * width, cellBounds.Height - 3);
                // 画文本
                string text = string.Format("{0}%", val);
                System.Drawing.SizeF textSize = graphics.MeasureString(text, cellStyle.Font);
                float textPosX = cellBounds.X + (cellBounds.Width - textSize.Width) / 2;
                float textPosY = cellBounds.Y + (cellBounds.Height - textSize.Height) / 2;
                graphics.DrawString(text, cellStyle.Font,
                    new SolidBrush(cellStyle.ForeColor),
                    textPosX, textPosY);
            }
        }
    }
}
