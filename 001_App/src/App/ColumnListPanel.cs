/*
 * Wraps an owner-drawn details ListView in a bordered panel with its own row of heading labels,
 * because the list's native header is switched off. Column widths come from integer weights:
 * SetColumnWeights stores them, and LayoutColumns splits the list's client width among them on
 * each layout pass and list resize, placing the matching heading label over each column.
 * OnDrawSubItem paints every cell, including a custom check box in the first column and focus
 * lines on selected rows. The two static Fit methods size TableLayoutPanel rows for a wrapped
 * label and for a flow of action controls, and ResultPanel uses them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Text;

namespace App
{
    internal sealed class ColumnListPanel:Panel
    {
        /// <summary>
        /// Dark palette for painting and labels; Rule shows through the one-pixel Padding as the
        /// panel's outer border.
        /// </summary>
        static readonly Color Surface=Color.FromArgb(23,23,23),
            Header=Color.FromArgb(30,30,32),Rule=Color.FromArgb(57,54,62),
            Selected=Color.FromArgb(55,49,78),Ink=Color.FromArgb(245,245,245),
            Muted=Color.FromArgb(186,182,191);
        private readonly Panel heading;
        private readonly Label[] headings;
        private readonly ListView list;
        /// <summary>
        /// Optional per-row filter for drawing check boxes; when null, every row gets one whenever
        /// CheckBoxes is on.
        /// </summary>
        private readonly Func<ListViewItem,bool> canCheck;
        /// <summary>
        /// Column weights from SetColumnWeights; LayoutColumns does nothing while this is still
        /// null.
        /// </summary>
        private int[]widths;
        internal ColumnListPanel(ListView list,string[]names,Func<ListViewItem,bool>canCheck=null){
            heading=new Panel{Dock=DockStyle.Top,BackColor=Header,Height=27};
            this.list=list;
            this.canCheck=canCheck;
            BackColor=Rule;Padding=new Padding(1);
            list.Dock=DockStyle.Fill;list.ForeColor=Ink;list.BackColor=Surface;
            list.BorderStyle=BorderStyle.None;list.HeaderStyle=ColumnHeaderStyle.None;
            list.OwnerDraw=true;list.ShowItemToolTips=true;
            list.DrawSubItem+=OnDrawSubItem;
            // Each name becomes both a heading label and a list column, so headings[i] and
            // list.Columns[i] stay index-aligned, which LayoutColumns relies on.
            headings=names.Select(Label).ToArray();
            foreach(var label in headings){heading.Controls.Add(label);list.Columns.Add(label.Text);}
            // The list is added before the heading so the fill-docked list takes only the space
            // left below the top-docked heading.
            Controls.AddRange(new Control[]{list,heading});
            list.Resize+=OnListResize;
            // Repainting on focus changes makes the focus lines on selected rows appear and
            // disappear.
            list.GotFocus+=delegate{list.Invalidate();};
            list.LostFocus+=delegate{list.Invalidate();};
        }
        /// <summary>
        /// UseMnemonic is off so an ampersand in a column name is shown as text rather than taken
        /// as an access key.
        /// </summary>
        static Label Label(string text){return new Label{Text=text,UseMnemonic=false,AutoEllipsis=true,ForeColor=Muted,TextAlign=ContentAlignment.MiddleLeft,BackColor=Header};}
        internal void SetColumnWeights(params int[] weights){widths=weights;LayoutColumns();}
        private void LayoutColumns(){
            if(widths==null||list.Columns.Count!=widths.Length)return;
            var size=DrawingHelpers.GetDpi(this);
            // A scaled margin of 18 is left unassigned at the right; usable never goes below zero.
            int usable=Math.Max(0,list.ClientSize.Width-DrawingHelpers.ScaleByDpi(size,18)),left=0,total=widths.Sum();
            for(int i=0;i<widths.Length;i++){
                // Each column takes its share of what is still unassigned, so rounding leftovers
                // move right and the widths add up to usable: with 100 and weights 1,1,1 this
                // gives 33, then 67*1/2=33, then 34*1/1=34.
                int width=total==0?0:(usable-left)*widths[i]/total;
                // A zero-width column hides its heading label instead of leaving an empty sliver.
                list.Columns[i].Width=width;headings[i].Visible=width>0;
                headings[i].Padding=new Padding(DrawingHelpers.ScaleByDpi(size,7),0,0,0);
                headings[i].SetBounds(left,0,width,heading.Height);
                left+=width;total-=widths[i];
            }
        }
        protected override void OnLayout(LayoutEventArgs e){
            base.OnLayout(e);
            // Guards layout calls that arrive before the constructor has created heading.
            if(heading==null)return;
            // The heading height follows the DPI; it is only assigned when it changes, which
            // avoids triggering another layout.
            int height=DrawingHelpers.ScaleByDpi(DrawingHelpers.GetDpi(this),28);
            if(heading.Height!=height)heading.Height=height;
            LayoutColumns();
        }
        private void OnDrawSubItem(object sender,DrawListViewSubItemEventArgs e){
            // Empty cells are skipped before any drawing state is touched.
            if(e.Bounds.Width<=0||e.Bounds.Height<=0)return;
            var ratio=DrawingHelpers.GetDpi(list);
            var selected=e.Item.Selected;
            var fill=selected?Selected:Surface;
            var fore=!list.Enabled?Muted:e.Item.ForeColor;
            // The clip is narrowed to this cell and restored at the end, so nothing drawn here
            // spills into neighbouring cells.
            var state=e.Graphics.Save();
            e.Graphics.SetClip(e.Bounds,CombineMode.Intersect);
            using(var brush=new SolidBrush(fill))e.Graphics.FillRectangle(brush,e.Bounds);
            var textBounds=Rectangle.Inflate(e.Bounds,-DrawingHelpers.ScaleByDpi(ratio,7),0);
            if(e.ColumnIndex==0&&list.CheckBoxes&&(canCheck==null||canCheck(e.Item))){
                // Box side is the smaller of row height minus 4 and scaled 13, but at least 1: a
                // 10-pixel row gets a 6-pixel box.
                int size=Math.Max(1,Math.Min(e.Bounds.Height-4,DrawingHelpers.ScaleByDpi(ratio,13)));
                var box=new Rectangle(textBounds.Left,textBounds.Top+(textBounds.Height-size)/2,size,size);
                using(var fillBrush=new SolidBrush(e.Item.Checked?Color.FromArgb(120,98,215):Surface))
                using(var rule=new Pen(Color.FromArgb(155,149,166))){
                    e.Graphics.FillRectangle(fillBrush,box);
                    e.Graphics.DrawRectangle(rule,box);
                }
                // The tick is at least 1.5 thick and grows with ratio/96; its three points are
                // fractions of the box side, so it scales with the box.
                if(e.Item.Checked)using(var tick=new Pen(Color.White,Math.Max(1.5f,1.5f*ratio/96))){
                    e.Graphics.DrawLines(tick,new[]{new PointF(box.X+size*.21f,box.Y+size*.53f),
                        new PointF(box.X+size*.43f,box.Y+size*.76f),
                        new PointF(box.X+size*.80f,box.Y+size*.27f)});
                }
                // Text starts after the box plus a scaled gap of 7.
                int gap=size+DrawingHelpers.ScaleByDpi(ratio,7);
                textBounds.X+=gap;textBounds.Width-=gap;
            }
            if(textBounds.Width>0)TextRenderer.DrawText(e.Graphics,e.SubItem.Text,list.Font,textBounds,fore,
                TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|
                TextFormatFlags.PreserveGraphicsClipping);
            // Selected rows get top and bottom focus lines only while the list has focus and focus
            // cues are shown.
            if(selected&&list.Focused&&ShowFocusCues){
                using(var pen=new Pen(DrawingHelpers.Focus)){
                    e.Graphics.DrawLine(pen,e.Bounds.Left,e.Bounds.Top,e.Bounds.Right,e.Bounds.Top);
                    e.Graphics.DrawLine(pen,e.Bounds.Left,e.Bounds.Bottom-1,e.Bounds.Right,e.Bounds.Bottom-1);
                }
            }
            e.Graphics.Restore(state);
        }
        internal static void FitLabelRow(TableLayoutPanel layout,Label label,int row){
            var size=DrawingHelpers.GetDpi(layout);
            // The label's text is measured wrapped at the width the row leaves for it; line is the
            // height of one line of the label font.
            int width=Math.Max(1,layout.ClientSize.Width-layout.Padding.Horizontal-label.Margin.Horizontal),
                measured=TextRenderer.MeasureText(label.Text,label.Font,new Size(width,short.MaxValue),
                    TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix).Height,
                line=TextRenderer.MeasureText(StringTable.GetCachedString292(),label.Font).Height,
                wanted=Math.Max(DrawingHelpers.ScaleByDpi(size,22),Math.Min(line*2,measured))+label.Margin.Vertical;
            // The row height is capped at two lines but kept at least at the scaled 22, and it is
            // only written when it differs, to avoid extra layout passes.
            if(layout.RowStyles[row].Height!=wanted)layout.RowStyles[row].Height=wanted;
            // The full text goes to accessibility clients even when the row is capped and the text
            // is cut off.
            label.AccessibleDescription=label.Text;
        }
        internal static void FitActionsRow(TableLayoutPanel layout,FlowLayoutPanel actions,int row,int minimum){
            var size=DrawingHelpers.GetDpi(layout);
            int width=Math.Max(1,layout.ClientSize.Width-layout.Padding.Horizontal-actions.Margin.Horizontal-
                actions.Padding.Horizontal),line=0,used=0,seen=0;
            var padding=actions.Padding;
            int height=padding.Vertical;
            foreach(Control c in actions.Controls)if(c.Visible){
                int before=used,item=c.Width+c.Margin.Horizontal;
                // With a 300-wide area and controls 120 wide including margins, the third control
                // (240+120>300) starts a new line; a control that is first on its line never
                // wraps.
                if(actions.WrapContents&&before>0&&before+item>width){height+=line;before=used=line=0;}
                used=before+item;line=Math.Max(line,c.Height+c.Margin.Vertical);
                if(actions.GetFlowBreak(c)){height+=line;used=line=0;}
            }
            // The actual bottom edges of the visible controls are used as a check against the
            // simulation, and count as 0 if none are visible.
            int buttons=actions.Controls.Cast<Control>().Where(IsVisible)
                .Select(c=>c.Bottom+c.Margin.Bottom+actions.Padding.Bottom).DefaultIfEmpty(0).Max();
            // The row takes the largest of the scaled minimum, the simulated height including the
            // last line, and the real bottoms, plus the panel's vertical margin.
            int wanted=Math.Max(DrawingHelpers.ScaleByDpi(size,minimum),Math.Max(height+line,buttons))+
                actions.Margin.Vertical;
            if(layout.RowStyles[row].Height!=wanted)layout.RowStyles[row].Height=wanted;
        }
        private void OnListResize(object sender,EventArgs e){LayoutColumns();}
        private static bool IsVisible(Control c){return c.Visible;}
    }
}
