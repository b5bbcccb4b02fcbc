// Stand-in for Prism 4's region manager (not the real library): the RegionName attached property
// turns a ContentControl or ItemsControl into a region that shows the region's views; the
// regions are handed to the application's region manager once the shell exists.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Practices.ServiceLocation;

namespace Microsoft.Practices.Prism.Regions
{
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(OnSetRegionNameCallback));

        /// <summary>
        /// Regions created before UpdateRegions first ran wait here for the region manager.
        /// </summary>
        private static readonly List<IRegion> s_PendingRegions = new List<IRegion>();
        private static bool s_Updated;

        public RegionManager()
        {
            Regions = new RegionCollection(this);
        }

        public IRegionCollection Regions { get; private set; }

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        /// <summary>
        /// Adds every waiting region to the region manager of the service locator and attaches
        /// the default region behaviors to it. From then on new regions are added at once.
        /// </summary>
        public static void UpdateRegions()
        {
            IServiceLocator locator = ServiceLocator.Current;
            var regionManager = locator.GetInstance<IRegionManager>();
            var behaviorFactory = locator.GetInstance<IRegionBehaviorFactory>();
            s_Updated = true;

            List<IRegion> pending = s_PendingRegions.ToList();
            s_PendingRegions.Clear();
            foreach (IRegion region in pending)
            {
                regionManager.Regions.Add(region);
                foreach (string key in behaviorFactory)
                {
                    if (!region.Behaviors.ContainsKey(key))
                    {
                        region.Behaviors.Add(key, behaviorFactory.CreateFromKey(key));
                    }
                }
            }
        }

        private static void OnSetRegionNameCallback(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            string regionName = args.NewValue as string;
            if (regionName == null || DesignerProperties.GetIsInDesignMode(element))
            {
                return;
            }

            s_PendingRegions.Add(CreateRegion(element, regionName));
            if (s_Updated)
            {
                UpdateRegions();
            }
        }

        private static IRegion CreateRegion(DependencyObject element, string regionName)
        {
            var contentControl = element as ContentControl;
            if (contentControl != null)
            {
                // One view on show: the active one, or the first view once one is added.
                var region = new SingleActiveRegion(regionName);
                region.ActiveViews.CollectionChanged += (s, e) => contentControl.Content = region.ActiveViews.FirstOrDefault();
                region.Views.CollectionChanged += (s, e) =>
                {
                    if (!region.ActiveViews.Any() && region.Views.Any())
                    {
                        region.Activate(region.Views.First());
                    }
                };
                return region;
            }

            var selector = element as Selector;
            if (selector != null)
            {
                // The selected item is the active view, both ways.
                var region = new SingleActiveRegion(regionName);
                selector.ItemsSource = region.Views;
                region.ActiveViews.CollectionChanged += (s, e) =>
                {
                    object active = region.ActiveViews.FirstOrDefault();
                    if (active != null && selector.SelectedItem != active)
                    {
                        selector.SelectedItem = active;
                    }
                };
                selector.SelectionChanged += (s, e) =>
                {
                    if (e.OriginalSource == selector && selector.SelectedItem != null && region.Views.Contains(selector.SelectedItem))
                    {
                        region.Activate(selector.SelectedItem);
                    }
                };
                return region;
            }

            var itemsControl = element as ItemsControl;
            if (itemsControl != null)
            {
                var region = new Region(regionName);
                itemsControl.ItemsSource = region.Views;
                return region;
            }

            throw new InvalidOperationException("No region adapter for " + element.GetType() + " (region " + regionName + ").");
        }
    }
}
