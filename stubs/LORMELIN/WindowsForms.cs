// SCAFFOLD (to be replaced): LORMELIN.Windows.Forms signatures only.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LORMELIN.Windows.Forms
{
    [Flags]
    public enum EFormFunc { None = 0, Add = 1, Remove = 2, Modify = 4, ALL = Add | Remove | Modify }

    public class ItemsForm<T> : Form where T : new()
    {
        public static DialogResult ShowDialog(List<T> items, EFormFunc func, Func<T> onCreate, Func<T, bool> onAdd, Func<T, bool> onModify, Func<T, bool> onRemove) => throw new NotImplementedException();
    }

    public class SelectItemForm<T> : Form
    {
        public List<T> checkedList = new List<T>();
        public void DrawButtons(int count, Action<int, Button> onDraw, int maxCountPerRow) => throw new NotImplementedException();
        public void UpdateCheckedItems(Func<ListViewItem, T, bool> isChecked) => throw new NotImplementedException();
        public DialogResult ShowDialog(IEnumerable<T> items, Func<T, bool> isChecked) => throw new NotImplementedException();
    }
}
