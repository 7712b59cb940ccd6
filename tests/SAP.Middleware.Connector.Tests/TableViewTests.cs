/*
 * Tests the data-binding view of an RFC table. CreateTable builds a three-row table over a locked
 * line type with a text field, a packed-decimal field, an integer field and a decimal-float field.
 * Names joins the NAME of each row in the order the view yields them, so one string such as "BAC"
 * shows the current order and filter. The first test sorts and filters through property
 * descriptors. The second edits, adds and removes rows through the view and checks each change
 * against the underlying table.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class TableViewTests
    {
        private static IRfcTable CreateTable()
        {
            RfcStructureMetadata line = new RfcStructureMetadata("ZITEM");
            line.AddField(new RfcFieldMetadata("NAME", RfcDataType.CHAR, 10, 0, 20, 0));
            line.AddField(new RfcFieldMetadata("AMOUNT", RfcDataType.BCD, 8, 10, 8, 20, 2));
            line.AddField(new RfcFieldMetadata("QTY", RfcDataType.INT4, 20, 28));
            line.AddField(new RfcFieldMetadata("RATE", RfcDataType.DECF16, 24, 32));
            line.Lock();
            IRfcTable table = new RfcTableMetadata("ZITEMS", line).CreateTable();
            // Rows go in as B, A, C, so the unsorted view reads "BAC". Two RATE values are
            // exponent strings and one is a decimal, so the RATE sort must compare numbers parsed
            // from both forms.
            foreach (object[] row in new[] { new object[] { "B", 9.8m, 2, "1E3" }, new object[] { "A", 12.5m, 1, 0.5m }, new object[] { "C", 1m, 2, "1E-7" } })
            {
                // The SetValue calls after Append write into the row it has just added.
                table.Append();
                table.SetValue("NAME", row[0]);
                table.SetValue("AMOUNT", row[1]);
                table.SetValue("QTY", row[2]);
                table.SetValue("RATE", row[3]);
            }
            return table;
        }

        private static string Names(IRfcTableView view)
        {
            string names = "";
            foreach (IRfcStructureView row in view)
            {
                names += row["NAME"];
            }
            return names;
        }

        [Fact]
        public void DefaultViewBindsSortsAndFiltersTheRows()
        {
            IRfcTable table = CreateTable();
            IRfcTableView view = ((ISupportTableView)table).DefaultView;
            // DefaultView hands back the same view object each time it is read.
            Assert.Same(view, ((ISupportTableView)table).DefaultView);
            Assert.Equal("BAC", Names(view));

            // Bound controls see the fields as properties of each row.
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(view[0]);
            PropertyDescriptor amount = properties["AMOUNT"];
            PropertyDescriptor qty = properties["QTY"];
            // AMOUNT comes back as culture-formatted text, so the expected value is built with
            // ToString. view[1] is row A in the unsorted order B, A, C.
            Assert.Equal(12.50m.ToString(), amount.GetValue(view[1]));
            // Find gives the view index of the row whose NAME is "A": 1 in the order B, A, C.
            Assert.Equal(1, view.Find(properties["NAME"], "A"));

            // BCD sorts by value, not as text ("1.00" < "12.50" < "9.80").
            view.ApplySort(amount, ListSortDirection.Ascending);
            Assert.Equal("CBA", Names(view));
            // DECFLOAT text may carry an exponent ("1E+3", "1E-7").
            view.ApplySort(properties["RATE"], ListSortDirection.Ascending);
            // B is 1E3 = 1000, A is 0.5 and C is 1E-7, so ascending order is C, A, B.
            Assert.Equal("CAB", Names(view));
            // By QTY descending, B and C (both 2) come before A (1). The tie is broken by AMOUNT
            // descending, 9.8 before 1, which gives B, C, A.
            view.ApplySort(new ListSortDescriptionCollection(new[] {
                new ListSortDescription(qty, ListSortDirection.Descending),
                new ListSortDescription(amount, ListSortDirection.Descending) }));
            Assert.Equal("BCA", Names(view));
            // Removing the sort brings back the table's own row order.
            view.RemoveSort();
            Assert.Equal("BAC", Names(view));

            // For each row, FilterHandler decides whether it matches the Filter text. Here only
            // rows whose NAME equals that text pass.
            view.FilterHandler = (filter, row) => row.GetString("NAME") == filter;
            view.Filter = "C";
            Assert.Equal("C", Names(view));
            // A filter that matches nothing leaves the view empty and the table as it was.
            view.Filter = "Z";
            Assert.Empty(view);
            Assert.Equal(3, table.RowCount);
            view.RemoveFilter();
            Assert.Equal("BAC", Names(view));
        }

        [Fact]
        public void RowsAreEditedAddedAndRemovedThroughTheView()
        {
            IRfcTable table = CreateTable();
            IRfcTableView view = ((ISupportTableView)table).DefaultView;
            // With no sort applied, view[0] is row B, the same row as table[0].
            IRfcStructureView row = (IRfcStructureView)view[0];
            List<string> changed = new List<string>();
            row.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            row.BeginEdit();
            // An edit writes through to the table at once. CancelEdit then restores the value from
            // before BeginEdit, which is 2.
            row["QTY"] = 7;
            Assert.True(row.IsEdit);
            Assert.Equal(7, table[0].GetInt("QTY"));
            row.CancelEdit();
            Assert.Equal(2, table[0].GetInt("QTY"));
            row.BeginEdit();
            row["NAME"] = "X";
            row.EndEdit();
            Assert.Equal("X", table[0].GetString("NAME"));
            // One PropertyChanged is raised per assignment, including the cancelled QTY edit.
            // Restoring the value on CancelEdit raises none.
            Assert.Equal(new[] { "QTY", "NAME" }, changed);
            // Text that is not a number is refused for the INT4 field QTY.
            Assert.Throws<RfcInvalidParameterException>(() => row["QTY"] = "many");

            // AddNew appends a table row straight away, bringing the count to 4. CancelNew, given
            // the row's view index, takes it out again.
            IRfcStructureView added = (IRfcStructureView)view.AddNew();
            added["NAME"] = "D";
            Assert.Equal(4, table.RowCount);
            ((ICancelAddNew)view).CancelNew(view.IndexOf(added));
            Assert.Equal(3, table.RowCount);
            // A row already committed by EndNew stays in the table and in the view.
            added = (IRfcStructureView)view.AddNew();
            ((ICancelAddNew)view).EndNew(view.IndexOf(added));
            ((ICancelAddNew)view).CancelNew(view.IndexOf(added));
            Assert.Equal(4, table.RowCount);
            Assert.Equal(4, view.Count);
            // Index 3 is the committed new row and index 0 is the first row, renamed X, which
            // leaves A then C in the table.
            view.RemoveAt(3);
            view.RemoveAt(0);
            Assert.Equal("AC", table[0].GetString("NAME") + table[1].GetString("NAME"));
        }
    }
}
