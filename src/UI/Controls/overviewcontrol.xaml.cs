/*
 * WPF dashboard card control that shows app totals, per-category counts and storage, and a
 * recommendation summary, and raises NavigateToTab when a card is clicked. UpdateStatistics fills
 * the cards with counts only, and UpdateStorageInfo overwrites the same category texts with counts
 * plus storage. Both finish by recomputing the recommendation line from the full package list.
 * Calling UpdateStatistics after UpdateStorageInfo therefore drops the storage parts from the
 * category cards. Hidden and orphaned apps count toward the totals but have no category text of
 * their own.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    public partial class OverviewControl : UserControl
    {
        public event EventHandler NavigateToTab;

        public OverviewControl()
        {
            InitializeComponent();
            // The orphaned card starts collapsed, and nothing in this class makes it visible
            // again.
            OrphanedAppsCard.Visibility = Visibility.Collapsed;
        }

        public void UpdateStatistics(AppPackageListVM appPackageListVM, int installedCount, int hiddenCount, int orphanedCount, int systemCount, int frameworkCount)
        {
            // Every category adds to the total, for example 10+2+1+30+5 gives 48. The "N0" format
            // adds culture group separators, so 1234 shows as "1,234" under en-US.
            int totalApps = installedCount + hiddenCount + orphanedCount + systemCount + frameworkCount;
            TotalAppsCount.Text = totalApps.ToString("N0");

            InstalledAppsStats.Text = FormatAppCount(installedCount);
            SystemAppsStats.Text = FormatAppCount(systemCount);
            FrameworkAppsStats.Text = FormatAppCount(frameworkCount);

            UpdateRecommendationStats(appPackageListVM);
        }

        public void UpdateStorageInfo(AppPackageListVM appPackageListVM, IEnumerable<AppPackageVM> installedApps,
            IEnumerable<AppPackageVM> hiddenApps, IEnumerable<AppPackageVM> orphanedApps,
            IEnumerable<AppPackageVM> systemApps, IEnumerable<AppPackageVM> frameworkApps)
        {
            // These three sequences are read twice, once for Count and once for SumStorage, so
            // they are turned into lists unless they already are lists. Hidden and orphaned apps
            // are only summed once and stay lazy.
            var installedList = installedApps as IList<AppPackageVM> ?? installedApps.ToList();
            var systemList = systemApps as IList<AppPackageVM> ?? systemApps.ToList();
            var frameworkList = frameworkApps as IList<AppPackageVM> ?? frameworkApps.ToList();

            long installedStorage = SumStorage(installedList);
            long hiddenStorage = SumStorage(hiddenApps);
            long orphanedStorage = SumStorage(orphanedApps);
            long systemStorage = SumStorage(systemList);
            long frameworkStorage = SumStorage(frameworkList);

            long totalStorage = installedStorage + hiddenStorage + orphanedStorage + systemStorage + frameworkStorage;
            TotalStorageText.Text = Converter.ConvertBytes(totalStorage, 2, true);

            InstalledAppsStats.Text = FormatAppCountWithStorage(installedList.Count, installedStorage);
            SystemAppsStats.Text = FormatAppCountWithStorage(systemList.Count, systemStorage);
            FrameworkAppsStats.Text = FormatAppCountWithStorage(frameworkList.Count, frameworkStorage);

            UpdateRecommendationStats(appPackageListVM);
        }

        private void UpdateRecommendationStats(AppPackageListVM appPackageListVM)
        {
            // This reads the whole list rather than the category arguments, so the recommendation
            // line reflects every package that is not hidden and is marked Used.
            var usedApps = appPackageListVM.Where(p => !p.IsHidden && p.Recommendation == RecommendationType.Used).ToList();

            int totalCount = usedApps.Count;
            long totalStorage = SumStorage(usedApps);
            string appText = FormatAppCount(totalCount);

            // A zero sum, including an empty selection, shows only the count with no
            // reclaimable-storage suffix.
            if (totalStorage > 0)
            {
                string storageText = string.Format(Properties.Resources.Overview_StorageReclaimable, Converter.ConvertBytes(totalStorage, 2, true));
                RecommendationsStats.Text = appText + " · " + storageText;
            }
            else
            {
                RecommendationsStats.Text = appText;
            }
        }

        private static string FormatAppCount(int count)
        {
            // The singular text is used only for exactly 1, so 0 apps uses the plural form.
            return string.Format(count == 1 ? Properties.Resources.Overview_AppCount_Singular : Properties.Resources.Overview_AppCount_Plural, count);
        }

        private static string FormatAppCountWithStorage(int count, long storageBytes)
        {
            string appText = FormatAppCount(count);
            if (storageBytes > 0)
            {
                return appText + " · " + Converter.ConvertBytes(storageBytes, 2, true);
            }
            return appText;
        }

        private static long SumStorage(IEnumerable<AppPackageVM> items)
        {
            // Each package contributes its app size plus its data size. An empty sequence sums to
            // 0.
            return items.Sum(p => p.FileSizeApp + p.FileSizeData);
        }

        private void NavigateToInstalledApps_Click(object sender, RoutedEventArgs e)
        {
            // The sender argument is the tab name string, not this control, so handlers must read
            // it as that key.
            NavigateToTab?.Invoke("DesktopWindows", EventArgs.Empty);
        }

        private void NavigateToOrphanedApps_Click(object sender, RoutedEventArgs e)
        {
        }

        private void NavigateToSystemApps_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab?.Invoke("System", EventArgs.Empty);
        }

        private void NavigateToFrameworkApps_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab?.Invoke("Framework", EventArgs.Empty);
        }

        private void NavigateToRecommendations_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab?.Invoke("Recommendations", EventArgs.Empty);
        }
    }
}
