/*
 * Finds descendants of a given type in a WPF visual tree and, through them, controls declared by
 * name inside the data templates of item containers. The recursive collector feeds the array
 * search. The template lookups use that search to gather ContentPresenters and query each one's
 * ContentTemplate, and the item and index overloads first turn an item into its generated
 * container. IsContained and FindContainerFromUIPart work the other way, mapping a control back to
 * the item container that holds it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Common.Windows
{
    /// <summary>
    /// テンプレートに関する静的メソッドを提供する
    /// </summary>
    public class TemplateHelper
    {
        /// <summary>
        /// 検索した子要素を再起で追加する
        /// </summary>
        public static void _FindVisualChild<TChild>(List<TChild> list, DependencyObject parent) 
            where TChild : DependencyObject
        {
            // The search is depth-first in child order. A matching child is added but not searched
            // further, so matches nested inside a match are never collected. A non-matching child
            // is searched recursively.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child != null && child is TChild)
                {
                    list.Add(child as TChild);
                }
                else
                {
                    _FindVisualChild(list, child);
                }
            }
        }

        /// <summary>
        /// 子要素を検索してリストで返す
        /// </summary>
        public static TChild[] FindVisualChild<TChild>(DependencyObject parent) 
            where TChild : DependencyObject
        {
            // The parent itself is never tested, and with no match the result is an empty array,
            // not null.
            List<TChild> list = new List<TChild>();
            _FindVisualChild(list, parent);
            return list.ToArray();
        }

        /// <summary>
        /// 指定したテンプレートから名前をつけられたコントロールを取得する
        /// </summary>
        public static object GetTemplateControl(DependencyObject container, string name)
        {
            if (container != null)
            {
                // Only the outermost ContentPresenters appear here, because the search stops at
                // each match. The first presenter whose template finds the name wins, in
                // visual-tree order.
                foreach (ContentPresenter child in FindVisualChild<ContentPresenter>(container))
                {
                    // A presenter without an explicit template (an implicit data-type template, or
                    // none) is skipped.
                    object ctrl = child.ContentTemplate?.FindName(name, child);
                    if (ctrl != null)
                        return ctrl;
                }
            }
            return null;
        }

        /// <summary>
        /// アイテムからテンプレートに含まれるコントロールを取得する
        /// </summary>
        public static object GetTemplateControl(ItemsControl list, object item, string name)
        {
            // ContainerFromItem gives null when no container has been generated for the item, for
            // example one scrolled away under virtualization, and the lookup then returns null.
            return GetTemplateControl(list.ItemContainerGenerator.ContainerFromItem(item), name);
        }

        /// <summary>
        /// インデックスからテンプレートに含まれるコントロールを取得する
        /// </summary>
        public static object GetTemplateControlByIndex(ItemsControl list, int index, string name)
        {
            return GetTemplateControl(list.ItemContainerGenerator.ContainerFromIndex(index), name);
        }

        /// <summary>
        /// 指定したオブジェクトに指定したパーツが含まれるか
        /// </summary>
        /// <param name="obj">指定オブジェクト</param>
        /// <param name="target">パーツ</param>
        public static bool IsContained(DependencyObject obj, DependencyObject target)
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {                    
                    DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                    // obj itself is never compared, so true means target is a strict descendant,
                    // and a null obj gives false.
                    if(child == (DependencyObject)target || IsContained(child, target)) 
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// UIパーツを含むアイテムを検索
        /// </summary>
        public static DependencyObject FindContainerFromUIPart(ItemsControl list, object part)
        {
            if (!(part is DependencyObject)) return null;

            for (int i = 0; i < list.Items.Count; i++)
            {
                // A container that is missing or is not a ContentControl becomes null here,
                // IsContained returns false for it, and the item is skipped.
                ContentControl cc = list.ItemContainerGenerator.ContainerFromIndex(i) as ContentControl;
                if (IsContained(cc, part as DependencyObject))
                {
                    return cc;
                }
            }
            return null;
        }
    }
}
