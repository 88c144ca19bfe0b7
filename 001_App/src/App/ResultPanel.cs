/*
 * Builds a dark results view: a one-column TableLayoutPanel stacks a wrapping row of action
 * controls, a status label, the list inside a ColumnListPanel, and a read-only detail box. The
 * action and status row heights are refitted through ColumnListPanel's Fit methods on table
 * resize, action layout, visibility and status text changes. Callers fill the list with SetItems,
 * filter with Matches against the Search box, and read the selection with GetSelectedTag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Text;

namespace App
{
    internal sealed class ResultPanel:Panel
    {
        internal readonly FlowLayoutPanel Actions=new FlowLayoutPanel{Dock=DockStyle.Fill,
            WrapContents=true,Margin=Padding.Empty};
        internal readonly ListView List=new ListView{Dock=DockStyle.Fill,View=View.Details,
            FullRowSelect=true,HideSelection=false};
        internal readonly Label Status=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,
            TextAlign=ContentAlignment.MiddleLeft};
        internal readonly TextBox Detail=new HexTextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,
            ScrollBars=ScrollBars.Vertical};
        internal readonly TextBox Search=new HexTextBox{Width=146,AccessibleName=StringTable.GetCachedString293()};
        internal ResultPanel(string[]columns,float[]weights,bool multiple=false){
            var surface=Color.FromArgb(23,23,23);
            BackColor=Color.FromArgb(11,11,11);ForeColor=Color.WhiteSmoke;
            var table=new TableLayoutPanel{ColumnCount=1,RowCount=4,Dock=DockStyle.Fill,
                Padding=new Padding(18)};
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
            table.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Rows 0, 1 and 3 start at fixed heights, and the fit handlers later replace the
            // heights of rows 0 and 1; row 2 takes all remaining height.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute,96));
            List.BackColor=Detail.BackColor=Search.BackColor=surface;
            List.ForeColor=Detail.ForeColor=Search.ForeColor=ForeColor;
            Search.Margin=new Padding(0,5,8,8);Status.Margin=Detail.Margin=new Padding(0,8,0,0);
            Status.ForeColor=Color.FromArgb(190,187,195);Detail.AccessibleName=StringTable.GetCachedString294();
            List.MultiSelect=multiple;
            List.AccessibleName=string.Join(StringTable.GetCachedString295(),columns);
            var listPanel=new ColumnListPanel(List,columns){Dock=DockStyle.Fill,Margin=new Padding(0,8,0,0)};
            // Float weights become hundredths, so 0.25 becomes 25; LayoutColumns only uses their
            // ratios.
            listPanel.SetColumnWeights(weights.Select(w=>(int)Math.Round(w*100)).ToArray());
            table.Controls.Add(Actions,0,0);table.Controls.Add(Status,0,1);
            table.Controls.Add(listPanel,0,2);table.Controls.Add(Detail,0,3);
            Controls.Add(table);
            Action fitActions=delegate{ColumnListPanel.FitActionsRow(table,Actions,0,34);};
            Action fitStatus=delegate{ColumnListPanel.FitLabelRow(table,Status,1);};
            table.Resize+=delegate{fitActions();fitStatus();};
            // Lets only one deferred refit wait at a time, however many Layout events fire.
            bool fitQueued=false;
            Actions.Layout+=delegate{fitActions();
                // BeginInvoke needs a live window handle, so nothing is queued before the handle
                // exists or once disposal has begun.
                if(fitQueued||!IsHandleCreated||Disposing||IsDisposed)
                    return;
                fitQueued=true;
                BeginInvoke(new Action(delegate{
                    fitQueued=false;
                    if(IsDisposed)return;fitActions();
                    int[] heights=table.GetRowHeights();
                    // If row 0's actual height still differs from its style after the refit, the
                    // table is laid out again so the new height takes effect.
                    if(heights.Length>0&&heights[0]!=(int)table.RowStyles[0].Height)
                        table.PerformLayout(null,StringTable.aiM());
                }));
            };
            VisibleChanged+=delegate{if(Visible){fitActions();fitStatus();}};
            Status.TextChanged+=delegate{fitStatus();};
        }
        internal void SetItems(IEnumerable<ListViewItem>items){
            List.BeginUpdate();
            try{
                // Items are read once here because they are used twice: first for tooltips, then
                // for the list.
                var rows=items.ToArray();
                // Each tooltip has one line per sub-item: the column header, then the separator
                // string, then the cell text.
                foreach(var row in rows)row.ToolTipText=string.Join(Environment.NewLine,
                    row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(
                        (sub,i)=>List.Columns[i].Text+StringTable.GetCachedString146()+sub.Text));
                // The clear and refill happen inside BeginUpdate, and EndUpdate runs in finally
                // even if building a tooltip throws.
                List.Items.Clear();List.Items.AddRange(rows);List.Invalidate();
            }finally{List.EndUpdate();}
        }
        internal bool Matches(params string[]fields){
            var query=Search.Text.Trim();
            // An empty or whitespace-only query matches everything; otherwise any non-null field
            // containing it, ignoring case in the current culture, is a match.
            return query.Length==0||fields.Any(f=>f!=null&&
                f.IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0);
        }
        internal T GetSelectedTag<T>()where T:class
        {return List.SelectedItems.Count==0?null:List.SelectedItems[0].Tag as T;}
    }
}
