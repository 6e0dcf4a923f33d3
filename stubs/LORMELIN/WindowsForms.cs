// 替代缺失的 LORMELIN.Windows.Forms: 项列表对话框 ItemsForm<T>(列表 + 属性表, 按 EFormFunc 显示添加/移除/修改)
// 与选择对话框 SelectItemForm<T>(可勾选的列表, DrawButtons 绘制的预设按钮, 确定/取消, checkedList)。
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LORMELIN.ComponentModel;
using LORMELIN.Extension.Base;

namespace LORMELIN.Windows.Forms
{
    /// <summary>
    /// 窗体功能
    /// </summary>
    [Flags]
    public enum EFormFunc { None = 0, Add = 1, Remove = 2, Modify = 4, ALL = Add | Remove | Modify }

    /// <summary>
    /// 列表列: 类型中可浏览、未标记 [ColumnHeader(ignore = true)] 的简单类型属性, 列头为其显示名称; 基类的在前, 同一类中按声明顺序
    /// </summary>
    public static class ItemColumns
    {
        static bool IsSimple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(decimal);

        static int Depth(Type type) => type == null ? 0 : Depth(type.BaseType) + 1;

        public static PropertyDescriptor[] Get(Type type)
        {
            return TypeDescriptor.GetProperties(type).Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable && IsSimple(p.PropertyType) && !((p.Attributes[typeof(ColumnHeaderAttribute)] as ColumnHeaderAttribute)?.ignore ?? false))
                .Select(p => new { p, info = type.GetProperty(p.Name, p.PropertyType) })
                .OrderBy(c => Depth(c.info?.DeclaringType)).ThenBy(c => c.info?.MetadataToken ?? 0)
                .Select(c => c.p).ToArray();
        }

        /// <summary>
        /// 设置列头; 没有可显示的属性时只有一列(项的字符串)
        /// </summary>
        public static void SetColumns(ListView listView, PropertyDescriptor[] pds)
        {
            listView.Columns.Clear();
            if (pds.Length == 0) listView.Columns.Add("项", 300);
            foreach (var pd in pds) listView.Columns.Add(pd.DisplayName, 130);
        }

        public static ListViewItem NewItem(object item, PropertyDescriptor[] pds)
        {
            return new ListViewItem(Texts(item, pds)) { Tag = item };
        }

        /// <summary>
        /// 用项重新填充列表, 保持原来选中的项
        /// </summary>
        public static void Fill<T>(ListView listView, IEnumerable<T> items, PropertyDescriptor[] pds)
        {
            var selected = listView.SelectedItems.Cast<ListViewItem>().Select(lvi => lvi.Tag).ToList();
            listView.BeginUpdate();
            listView.Items.Clear();
            foreach (var item in items)
            {
                var lvi = NewItem(item, pds);
                lvi.Selected = selected.Contains(item);
                listView.Items.Add(lvi);
            }
            listView.EndUpdate();
        }

        /// <summary>
        /// 按项的当前值更新列表中选中行的文本
        /// </summary>
        public static void UpdateSelectedTexts(ListView listView, PropertyDescriptor[] pds)
        {
            foreach (ListViewItem lvi in listView.SelectedItems)
            {
                var texts = Texts(lvi.Tag, pds);
                for (int i = 0; i < texts.Length && i < lvi.SubItems.Count; i++) lvi.SubItems[i].Text = texts[i];
            }
        }

        /// <summary>
        /// 项在各列中的文本; 没有列时为项的字符串
        /// </summary>
        public static string[] Texts(object item, PropertyDescriptor[] pds) => pds.Length == 0 ? new[] { item?.ToString() ?? "" } : pds.Select(pd => Text(pd, item)).ToArray();

        static string Text(PropertyDescriptor pd, object item)
        {
            try
            {
                var v = pd.GetValue(item);
                if (v is DateTime dt) return dt.ToDefaultFormat();
                return pd.Converter.ConvertToString(v) ?? "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static ListView NewListView(bool checkBoxes) => new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            CheckBoxes = checkBoxes,
        };

        public static Button NewButton(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true, Margin = new Padding(4) };
            if (onClick != null) button.Click += onClick;
            return button;
        }

        /// <summary>
        /// 底部的确定与取消按钮, 并设为窗体的确定与取消按钮
        /// </summary>
        public static FlowLayoutPanel NewOkCancelPanel(Form form)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = NewButton("取消", null);
            cancel.DialogResult = DialogResult.Cancel;
            var ok = NewButton("确定", null);
            ok.DialogResult = DialogResult.OK;
            panel.Controls.Add(cancel);
            panel.Controls.Add(ok);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return panel;
        }
    }

    /// <summary>
    /// 项列表对话框: 左边是项的列表, 右边是所选项的属性表
    /// </summary>
    public class ItemsForm<T> : Form where T : new()
    {
        readonly List<T> items;
        readonly EFormFunc func;
        readonly Func<T> onCreate;
        readonly Func<T, bool> onAdd;
        readonly Func<T, bool> onModify;
        readonly Func<T, bool> onRemove;
        readonly PropertyDescriptor[] columns = ItemColumns.Get(typeof(T));

        internal readonly ListView listView = ItemColumns.NewListView(false);
        internal readonly PropertyGrid propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
        internal readonly Button buttonAdd;
        internal readonly Button buttonRemove;

        ItemsForm(List<T> items, EFormFunc func, Func<T> onCreate, Func<T, bool> onAdd, Func<T, bool> onModify, Func<T, bool> onRemove)
        {
            this.items = items;
            this.func = func;
            this.onCreate = onCreate;
            this.onAdd = onAdd;
            this.onModify = onModify;
            this.onRemove = onRemove;

            Text = "项列表";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(860, 480);
            MinimizeBox = false;
            ShowInTaskbar = false;

            ItemColumns.SetColumns(listView, columns);
            listView.SelectedIndexChanged += (s, e) => propertyGrid.SelectedObject = SelectedItems().FirstOrDefault();

            // 不可修改时属性表只用于查看
            propertyGrid.Enabled = func.HasFlag(EFormFunc.Modify);
            propertyGrid.PropertyValueChanged += OnPropertyValueChanged;

            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 520 };
            split.Panel1.Controls.Add(listView);
            split.Panel2.Controls.Add(propertyGrid);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var buttonClose = ItemColumns.NewButton("关闭", (s, e) => Close());
            buttonClose.DialogResult = DialogResult.OK;
            CancelButton = buttonClose;
            buttons.Controls.Add(buttonClose);
            buttonRemove = ItemColumns.NewButton("移除", (s, e) => RemoveSelected());
            buttonRemove.Visible = func.HasFlag(EFormFunc.Remove);
            buttons.Controls.Add(buttonRemove);
            buttonAdd = ItemColumns.NewButton("添加", (s, e) => AddNew());
            buttonAdd.Visible = func.HasFlag(EFormFunc.Add);
            buttons.Controls.Add(buttonAdd);

            Controls.Add(split);
            Controls.Add(buttons);

            UpdateItems();
        }

        /// <summary>
        /// 显示项列表对话框; 添加、修改与移除交给对应的回调
        /// </summary>
        /// <param name="items">项列表(为空时不能编辑)</param>
        /// <param name="func">可用的功能</param>
        /// <param name="onCreate">新建项, 为空时用 new T()</param>
        /// <param name="onAdd">添加已编辑的新项, 返回是否成功</param>
        /// <param name="onModify">项的属性修改后调用</param>
        /// <param name="onRemove">移除项, 返回是否成功</param>
        public static DialogResult ShowDialog(List<T> items, EFormFunc func, Func<T> onCreate, Func<T, bool> onAdd, Func<T, bool> onModify, Func<T, bool> onRemove)
        {
            if (items == null) return DialogResult.Cancel;
            using (var form = new ItemsForm<T>(items, func, onCreate, onAdd, onModify, onRemove))
            {
                return form.ShowDialog();
            }
        }

        IEnumerable<T> SelectedItems() => listView.SelectedItems.Cast<ListViewItem>().Select(lvi => (T)lvi.Tag);

        /// <summary>
        /// 按列表重新显示
        /// </summary>
        void UpdateItems()
        {
            listView.SelectedItems.Clear();
            ItemColumns.Fill(listView, items.ToList(), columns);
            propertyGrid.SelectedObject = null;
        }

        void AddNew()
        {
            var item = onCreate != null ? onCreate() : new T();
            if (item == null) return;
            using (var editor = new Form { Text = "添加", StartPosition = FormStartPosition.CenterParent, Size = new Size(420, 420), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                editor.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, SelectedObject = item });
                editor.Controls.Add(ItemColumns.NewOkCancelPanel(editor));
                if (editor.ShowDialog(this) != DialogResult.OK) return;
            }

            var added = onAdd(item);
            UpdateItems();
            if (!added) MessageBox.Show(this, "添加失败(可能已存在相同的项)！", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void RemoveSelected()
        {
            foreach (var item in SelectedItems().ToList()) onRemove(item);
            UpdateItems();
        }

        void OnPropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            if (!(propertyGrid.SelectedObject is T item)) return;
            onModify?.Invoke(item);
            ItemColumns.UpdateSelectedTexts(listView, columns);
        }
    }

    /// <summary>
    /// 选择对话框: 勾选列表中的项, 确定后勾选的项在 checkedList 中
    /// </summary>
    public class SelectItemForm<T> : Form
    {
        /// <summary>
        /// 确定时勾选的项
        /// </summary>
        public List<T> checkedList = new List<T>();

        readonly PropertyDescriptor[] columns = ItemColumns.Get(typeof(T));
        internal readonly ListView listView = ItemColumns.NewListView(true);
        internal readonly FlowLayoutPanel buttonsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };

        public SelectItemForm()
        {
            Text = "选择";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 480);
            MinimizeBox = false;
            ShowInTaskbar = false;

            ItemColumns.SetColumns(listView, columns);

            Controls.Add(listView);
            Controls.Add(buttonsPanel);
            Controls.Add(ItemColumns.NewOkCancelPanel(this));
        }

        /// <summary>
        /// 在列表上方绘制按钮
        /// </summary>
        /// <param name="count">按钮数目</param>
        /// <param name="onDraw">设置第 i 个按钮(文本、单击事件等)</param>
        /// <param name="maxCountPerRow">每行最多的按钮数目</param>
        public void DrawButtons(int count, Action<int, Button> onDraw, int maxCountPerRow)
        {
            buttonsPanel.SuspendLayout();
            buttonsPanel.Controls.Clear();
            for (int i = 0; i < count; i++)
            {
                var button = ItemColumns.NewButton((i + 1).ToString(), null);
                onDraw?.Invoke(i, button);
                buttonsPanel.Controls.Add(button);
                if (maxCountPerRow > 0 && (i + 1) % maxCountPerRow == 0) buttonsPanel.SetFlowBreak(button, true);
            }
            buttonsPanel.ResumeLayout(true);
        }

        /// <summary>
        /// 重新设置列表中每一项的勾选
        /// </summary>
        public void UpdateCheckedItems(Func<ListViewItem, T, bool> isChecked)
        {
            if (isChecked == null) return;
            foreach (ListViewItem lvi in listView.Items)
            {
                lvi.Checked = isChecked(lvi, (T)lvi.Tag);
            }
        }

        /// <summary>
        /// 显示选择对话框; 确定时勾选的项放入 checkedList
        /// </summary>
        /// <param name="items">可选的项</param>
        /// <param name="isChecked">项开始时是否勾选</param>
        public DialogResult ShowDialog(IEnumerable<T> items, Func<T, bool> isChecked)
        {
            ItemColumns.Fill(listView, items ?? Enumerable.Empty<T>(), columns);
            UpdateCheckedItems((lvi, item) => isChecked != null && isChecked(item));

            var result = ShowDialog();
            if (result == DialogResult.OK)
            {
                checkedList = listView.Items.Cast<ListViewItem>().Where(lvi => lvi.Checked).Select(lvi => (T)lvi.Tag).ToList();
            }
            return result;
        }
    }
}
