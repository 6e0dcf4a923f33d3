/*
 * Lets a property grid edit a List<ItemData> through ItemsForm, whose add and remove callbacks
 * change that list in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using LORMELIN.Windows.Forms;

namespace DogServer
{
    class DataListEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var editorService = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            if (editorService != null)
            {
                var datas = value as List<ItemData>;
                ItemsForm<ItemData>.ShowDialog(datas, EFormFunc.ALL, null, d =>
                {
                    datas.Add(d);
                    return true;
                }, null, d =>
                {
                    // Reports whether the item was found in the list, as List.Remove does.
                    return datas.Remove(d);
                });
            }
            // The same list object is returned because every change was made to it directly.
            return value;
        }
    }
}
