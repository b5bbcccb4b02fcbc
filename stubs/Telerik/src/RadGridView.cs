// Stand-in for Telerik's RadGridView (not the real library): a read-only grid that shows its
// ItemsSource through a WPF DataGrid, with the columns, filter descriptors and selection event
// that the recovery module uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Telerik.Windows.Controls.GridView;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.GridView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Data")]

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Grid of ItemsSource rows, one column per entry of Columns. Selection changes are reported
    /// through SelectionChanged with the added and removed rows.
    /// </summary>
    public class RadGridView : Border
    {
        private readonly DataGrid m_Grid;
        private readonly GridViewColumnCollection m_Columns;
        private readonly FilterDescriptorCollection m_FilterDescriptors;

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(RadGridView),
            new PropertyMetadata(null, (d, e) => ((RadGridView)d).m_Grid.ItemsSource = (IEnumerable)e.NewValue));

        public RadGridView()
        {
            m_Grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow
            };
            m_Columns = new GridViewColumnCollection(this);
            m_Columns.CollectionChanged += OnColumnsChanged;
            m_FilterDescriptors = new FilterDescriptorCollection();
            m_FilterDescriptors.Changed += (s, e) => m_Grid.Items.Refresh();
            m_Grid.SelectionChanged += OnGridSelectionChanged;
            Child = m_Grid;
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public GridViewColumnCollection Columns
        {
            get { return m_Columns; }
        }

        public FilterDescriptorCollection FilterDescriptors
        {
            get { return m_FilterDescriptors; }
        }

        public DataGridSelectionMode SelectionMode
        {
            get { return m_Grid.SelectionMode; }
            set { m_Grid.SelectionMode = value; }
        }

        public object SelectedItem
        {
            get { return m_Grid.SelectedItem; }
        }

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        private void OnGridSelectionChanged(object xiSender, SelectionChangedEventArgs xiArgs)
        {
            // The inner grid's routed event stops here, so selectors further up see no selection
            // change of theirs.
            xiArgs.Handled = true;
            var handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, new SelectionChangeEventArgs(xiArgs.AddedItems.Cast<object>().ToList(), xiArgs.RemovedItems.Cast<object>().ToList()));
            }
        }

        private void OnColumnsChanged(object xiSender, NotifyCollectionChangedEventArgs xiArgs)
        {
            m_Grid.Columns.Clear();
            foreach (GridViewColumn column in Columns)
            {
                m_Grid.Columns.Add(column.CreateGridColumn());
            }
        }

        /// <summary>
        /// Type of the rows: the element type of ItemsSource, or the type of its first row.
        /// </summary>
        internal Type GetItemType()
        {
            IEnumerable source = ItemsSource;
            if (source == null)
            {
                return null;
            }
            Type enumerable = source.GetType().GetInterfaces().Concat(new[] { source.GetType() })
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable != null && enumerable.GetGenericArguments()[0] != typeof(object))
            {
                return enumerable.GetGenericArguments()[0];
            }
            object first = source.Cast<object>().FirstOrDefault();
            return first == null ? null : first.GetType();
        }
    }

    /// <summary>
    /// Rows added to and removed from the selection by one change.
    /// </summary>
    public class SelectionChangeEventArgs : EventArgs
    {
        public SelectionChangeEventArgs(IList<object> xiAddedItems, IList<object> xiRemovedItems)
        {
            AddedItems = xiAddedItems;
            RemovedItems = xiRemovedItems;
        }

        public IList<object> AddedItems { get; private set; }

        public IList<object> RemovedItems { get; private set; }
    }

    /// <summary>
    /// The grid's columns; each column learns its grid when it is added.
    /// </summary>
    public class GridViewColumnCollection : System.Collections.ObjectModel.ObservableCollection<GridViewColumn>
    {
        private readonly RadGridView m_Owner;

        internal GridViewColumnCollection(RadGridView xiOwner)
        {
            m_Owner = xiOwner;
        }

        protected override void InsertItem(int index, GridViewColumn item)
        {
            item.Owner = m_Owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// A column shown through its CellTemplate, with a header and a filter descriptor.
    /// </summary>
    public class GridViewColumn : DependencyObject
    {
        private Type m_FilterMemberType;

        public GridViewColumn()
        {
            ColumnFilterDescriptor = new ColumnFilterDescriptor();
            Width = DataGridLength.Auto;
        }

        public object Header { get; set; }

        public DataTemplate CellTemplate { get; set; }

        public DataGridLength Width { get; set; }

        public ColumnFilterDescriptor ColumnFilterDescriptor { get; private set; }

        internal RadGridView Owner { get; set; }

        /// <summary>
        /// Type of the values the column filters on: set explicitly, or the type of the bound
        /// member of the grid's rows; null when the column has no bound member.
        /// </summary>
        public Type FilterMemberType
        {
            get { return m_FilterMemberType ?? ResolveMemberType(); }
            set { m_FilterMemberType = value; }
        }

        /// <summary>
        /// Clears the values of both field filters, so the column no longer filters.
        /// </summary>
        public void ClearFilters()
        {
            ColumnFilterDescriptor.FieldFilter.Filter1.Value = null;
            ColumnFilterDescriptor.FieldFilter.Filter2.Value = null;
        }

        protected virtual string MemberPath
        {
            get { return null; }
        }

        internal virtual DataGridColumn CreateGridColumn()
        {
            return new DataGridTemplateColumn { Header = Header, CellTemplate = CellTemplate, SortMemberPath = MemberPath, Width = Width };
        }

        private Type ResolveMemberType()
        {
            string path = MemberPath;
            Type type = Owner == null ? null : Owner.GetItemType();
            if (string.IsNullOrEmpty(path) || type == null)
            {
                return null;
            }
            foreach (string name in path.Split('.'))
            {
                var property = type.GetProperty(name);
                if (property == null)
                {
                    return null;
                }
                type = property.PropertyType;
            }
            return type;
        }
    }

    /// <summary>
    /// A column that shows one member of the row, given by DataMemberBinding, as text unless a
    /// CellTemplate is set.
    /// </summary>
    public class GridViewDataColumn : GridViewColumn
    {
        public Binding DataMemberBinding { get; set; }

        protected override string MemberPath
        {
            get { return DataMemberBinding == null || DataMemberBinding.Path == null ? null : DataMemberBinding.Path.Path; }
        }

        internal override DataGridColumn CreateGridColumn()
        {
            if (CellTemplate != null || DataMemberBinding == null)
            {
                return base.CreateGridColumn();
            }
            return new DataGridTextColumn { Header = Header, Binding = DataMemberBinding, SortMemberPath = MemberPath, Width = Width };
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    using Telerik.Windows.Data;

    /// <summary>
    /// Notifications of a filter descriptor that can be held back while several changes are made.
    /// </summary>
    public abstract class SuspendableFilterDescriptor
    {
        private int m_SuspendCount;
        private bool m_ChangedWhileSuspended;

        public event EventHandler Changed;

        public void SuspendNotifications()
        {
            m_SuspendCount++;
        }

        /// <summary>
        /// Raises one Changed for all changes made since the first SuspendNotifications.
        /// </summary>
        public void ResumeNotifications()
        {
            if (m_SuspendCount > 0 && --m_SuspendCount == 0 && m_ChangedWhileSuspended)
            {
                m_ChangedWhileSuspended = false;
                OnChanged();
            }
        }

        protected void OnChanged()
        {
            if (m_SuspendCount > 0)
            {
                m_ChangedWhileSuspended = true;
                return;
            }
            var handler = Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The grid-level filters.
    /// </summary>
    public class FilterDescriptorCollection : SuspendableFilterDescriptor, IEnumerable<OperatorValueFilterDescriptor>
    {
        private readonly List<OperatorValueFilterDescriptor> m_Items = new List<OperatorValueFilterDescriptor>();

        public int Count
        {
            get { return m_Items.Count; }
        }

        public void Add(OperatorValueFilterDescriptor xiItem)
        {
            m_Items.Add(xiItem);
            OnChanged();
        }

        public void Clear()
        {
            m_Items.Clear();
            OnChanged();
        }

        public IEnumerator<OperatorValueFilterDescriptor> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A column's filter: two operator and value conditions on the column's member.
    /// </summary>
    public class ColumnFilterDescriptor : SuspendableFilterDescriptor
    {
        public ColumnFilterDescriptor()
        {
            FieldFilter = new FieldFilterDescriptor();
        }

        public FieldFilterDescriptor FieldFilter { get; private set; }
    }

    public class FieldFilterDescriptor
    {
        public FieldFilterDescriptor()
        {
            Filter1 = new OperatorValueFilterDescriptor();
            Filter2 = new OperatorValueFilterDescriptor();
        }

        public OperatorValueFilterDescriptor Filter1 { get; private set; }

        public OperatorValueFilterDescriptor Filter2 { get; private set; }
    }

    /// <summary>
    /// One condition; a null Value means the condition is not set.
    /// </summary>
    public class OperatorValueFilterDescriptor
    {
        public FilterOperator Operator { get; set; }

        public object Value { get; set; }
    }
}

namespace Telerik.Windows.Data
{
    public enum FilterOperator
    {
        IsEqualTo,
        IsGreaterThanOrEqualTo,
        StartsWith,
        Contains
    }
}
