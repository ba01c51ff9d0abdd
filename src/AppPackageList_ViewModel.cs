/*
 * Keeps the observable list of package view models that backs the main window's data grid, and
 * drives its grouping, filtering, sorting, selection state and batch install or uninstall. Init
 * must run first: on the dispatcher thread it stores the window and grid, binds the grid to this
 * list, fills the list from an AppPackageList, then groups, filters and sorts on the first column.
 * Changes to the search text, grouping or shown item type re-run the grid view's filter. Selection
 * changes call back into the window to update statistics. Install and Uninstall run on a
 * BackgroundWorker, process the selected packages one at a time, report progress, and honour pause
 * and cancellation between packages.
 */
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.AppBuster.WinApp
{
	public class AppPackageListVM : System.Collections.ObjectModel.ObservableCollection<AppPackageVM>
	{
		private MainWindow MainWindow;
		private DataGrid DataGrid;
		/// <summary>
		/// Set to true by Init; while true, RefreshDataGrid groups the rows by ComponentTypeText.
		/// </summary>
		private bool IsGroupEnabled;
		public enum ShowItemsType { All, Desktop, Windows, System }
		private ShowItemsType _ShowItems;

		public void Init(MainWindow mainWindow, AppPackageList appPackageList)
		{
			MainWindow = mainWindow;
			// Invoke runs the setup on the UI thread and blocks until it finishes, so Init can be
			// called from a worker thread while the grid is still touched only on its own thread.
			MainWindow.Dispatcher.Invoke(() =>
				{
					DataGrid = MainWindow.AppPackageDataGrid;
					DataGrid.ItemsSource = this;
					IsGroupEnabled = true;
					// Must follow the DataGrid assignment, because each AppPackageVM is built with
					// the grid and RefreshDataGrid reads the grid's ItemsSource.
					_Init(appPackageList);
				}
			);
		}

		private void _Init(AppPackageList appPackageList)
		{
			Init(appPackageList);
			RefreshDataGrid();
			SortDataGrid(DataGrid, new int[] { 0 });
		}

		private void Init(AppPackageList appPackageList)
		{
			// Clearing first means a repeated Init replaces the rows instead of appending to them.
			Clear();
			foreach (var package in appPackageList)
			{
				var appPackage = new AppPackageVM(DataGrid, this, package);
				Add(appPackage);
			}
		}

		public int CountInstalledForCurrentUser { get { return this.Count(p => p.IsInstalledForCurrentUser == true); } }
		public int CountSelected { get { return this.Count(p => p.Selected == true); } }
		public int CountSelectedForInstall { get { return this.Count(p => p.Selected == true && p.IsInstalledForCurrentUser == false); } }
		private int CountSelectedAndInstalled { get { return this.Count(p => p.IsInstalledForCurrentUser == true && p.Selected == true); } }
		private int CountSelectedAndNotInstalled { get { return this.Count(p => p.IsInstalledForCurrentUser == false && p.Selected == true); } }
		public int CountAvailableForInstall { get { return this.Count(p => p.IsAvailableForInstall == true); } }

		/// <summary>
		/// Tri-state for a "select all" box: false when nothing is selected (this includes an empty
		/// list), true when every package is selected, and null otherwise. For example, 3 of 5
		/// selected gives null.
		/// </summary>
		public bool? Selected
		{
			get
			{
                return CountSelected == 0 ? false :
                       CountSelected == this.Count ? true :
                       null;
			}
			set
			{
				// Assigning the current state does nothing. Assigning null while all are selected
				// maps to false through GetValueOrDefault and clears every package.
				if (value != Selected)
                {
					SetSelected(value.GetValueOrDefault());
                }
			}
		}

		public bool IsUninstallForSelectedAppsPossible { get { return CountSelected > 0; } }
		public bool IsInstallForSelectedAppsPossible
		{
			get
			{
				if (CountSelected == 0) return false; // no selected apps
				if (!UserRole.IsAdministrator) return false; // normal user (not administrator)
				return CountSelectedAndNotInstalled > 0; // administrator: at least one selected and not installed app
			}
		}

		/// <summary>
		/// Ordered by SortPriority so packages are removed in that order. The install list keeps
		/// collection order, and each access builds a new list.
		/// </summary>
		public List<AppPackageVM> SelectedPackagesForUninstall { get { return this.Where(p => p.Selected == true).OrderBy(p => p.SortPriority).ToList(); } }
		public List<AppPackageVM> SelectedPackagesForInstall { get { return this.Where(p => p.Selected == true && p.IsInstalledForCurrentUser == false).ToList(); } }
		public List<AppPackageVM> SelectedPackages { get { return this.Where(p => p.Selected == true).ToList(); } }

		public void RefreshDataGrid()
		{
			using (WaitCursor wait = new WaitCursor())
			{
				// Asks for the default view of the same collection the grid displays, so the
				// grouping and filter set here apply to the grid.
				ICollectionView view = CollectionViewSource.GetDefaultView(DataGrid.ItemsSource);
				view.GroupDescriptions.Clear();
				if (IsGroupEnabled)
					view.GroupDescriptions.Add(new PropertyGroupDescription("ComponentTypeText"));
                // Clears the grid's row selection before the view is regrouped and refiltered.
                DataGrid.SelectedIndex = -1;
                RefreshFilter();
                UpdateStats();
            }
        }

		public void UpdateStats()
		{
			MainWindow.UpdateStats();
		}

		/// <summary>
		/// Each index in columnIndex becomes a sort key in the order given, and all keys share one
		/// direction. The header arrows are reset on every column and then set only on the sorted
		/// columns. An index outside the column range throws.
		/// </summary>
		public static void SortDataGrid(DataGrid dataGrid, int[] columnIndex, ListSortDirection sortDirection = ListSortDirection.Ascending)
		{
			// Clear current sort descriptions
			dataGrid.Items.SortDescriptions.Clear();

			// Add the new sort description
			foreach (int index in columnIndex)
			{
				DataGridColumn column = dataGrid.Columns[index];
				dataGrid.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, sortDirection));
			}

			// Apply sort
			foreach (var col in dataGrid.Columns)
			{
				col.SortDirection = null;
			}
			foreach (int index in columnIndex)
			{
				dataGrid.Columns[index].SortDirection = sortDirection;
			}

			// Refresh items to display sort
			dataGrid.Items.Refresh();
		}

		/// <summary>
		/// Filter callback for the grid view. Items that are not AppPackageVM are hidden. Packages
		/// are checked in this order: the two configuration switches, then the ShowItems type, then
		/// the search text. For example, with ShowItems set to Windows, a HiddenApp passes the type
		/// check and a DesktopApp is rejected.
		/// </summary>
		bool FilterItem(object e)
		{
			bool result = true;

			if (e is AppPackageVM package)
            {
				// Filter out non-available apps
				if (package.IsAvailableForInstall && !Shared.AppConfig.Settings.ShowAvailableAppsForInstall) return false;
				// Filter out Microsoft apps
				if (Shared.AppConfig.Settings.FilterMicrosoftApps && package.IsMicrosoftApp) return false;

				// Filter by type of software
				if (ShowItems == ShowItemsType.All)
				{
					// Show system and framework apps only if it is explictly configured
					if (package.ComponentType == ComponentType.SystemApp || package.ComponentType == ComponentType.FrameworkApp)
					{
						result = Shared.AppConfig.Settings.ShowSystemApps;
					}
					else
					{
						result = true;
					}
				}
				else if (ShowItems == ShowItemsType.Desktop && package.ComponentType == ComponentType.DesktopApp)
				{
					result = true;
				}
				else if (ShowItems == ShowItemsType.Windows && (package.ComponentType == ComponentType.WindowsApp || package.ComponentType == ComponentType.HiddenApp))
				{
					result = true;
				}
				else if (ShowItems == ShowItemsType.System && (package.ComponentType == ComponentType.SystemApp || package.ComponentType == ComponentType.FrameworkApp))
				{
					result = true;
				}
				else
				{
					result = false;
				}

				// Filter using search text
				if (result && !String.IsNullOrEmpty(Filter))
				{
					// Filter is stored in lower case, so this is a case-insensitive substring
					// match on the name or the description. A null DisplayName makes the first
					// comparison false, and the description is checked instead. On a match,
					// SearchText records the term on the package.
					if (package.DisplayName?.ToLower().IndexOf(Filter) >= 0 || package.Description.ToLower().IndexOf(Filter) >= 0)
					{
						package.SearchText = Filter;
						result = true;
					}
					else
                    {
						result = false;
                    }
				}
			}
			else
			{
				result = false;
			}

			return result;
		}

		private void RefreshFilter()
		{
			ICollectionView dataView = CollectionViewSource.GetDefaultView(DataGrid.ItemsSource);
			// Reassigning the filter makes the view re-run it over every item, even though the
			// same method is assigned each time.
			dataView.Filter = FilterItem; // generic handler
		}

		private string Filter = "";
		public void SetFilter(string filter)
		{
			// Compares the raw input with the stored lower-case text, so "Foo" after "foo" still
			// refilters.
			if (Filter == filter) return;
			Filter = filter.ToLower();
			// Clears the search marks from the previous filter, so that after the refilter only
			// the packages matched by the new text carry one.
			foreach (var package in this)
			{
				package.SearchText = "";
			}
			DataGrid.SelectedIndex = -1;
			RefreshFilter();
		}

		/// <summary>
		/// Returns true only when the package's selection actually changed. An unknown fullname
		/// makes First throw, which is caught and returns false. Stats are updated on every path.
		/// </summary>
		public bool SetSelected(string fullname, bool value)
		{
			try
			{
				AppPackageVM app = this.First(p => p.Fullname == fullname);
				if (app.Selected != value)
				{
					app.Selected = value;
					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
			finally
			{
				UpdateStats();
			}
		}

		public void SetSelected(bool value) // Selected all items if value == true
		{
			try
			{
				foreach (AppPackageVM package in this)
				{
					package.Selected = value;
				}
			}
			catch { }
			finally
			{
				UpdateStats();
			}
		}

		public void SetSelected(ComponentType componentType, bool value)
		{
			try
			{
				// ComponentType is combined bitwise here, so one call can target several types at
				// once.
				foreach (AppPackageVM app in this.Where(p => (p.ComponentType & componentType) > 0))
				{
					app.Selected = value;
				}
			}
			catch { }
			finally
			{
				UpdateStats();
			}
		}

		/// <summary>
		/// Returns the selection value shared by all matching packages, or null when they differ or
		/// when no package matches. For example, three matches that are all selected give true, and
		/// one unselected among them gives null.
		/// </summary>
		public bool? GetSelected(ComponentType componentType)
		{
			bool? result = null;
			try
			{
				foreach (AppPackageVM app in this.Where(p => (p.ComponentType & componentType) > 0))
				{
					if (result == null)
					{
						result = app.Selected;
					}
					else
					{
						if (result != app.Selected) return null;
					}
				}
			}
			catch { }
			return result;
		}

		/// <summary>
		/// True when no app of the given type can be selected for removal.
		/// </summary>
		public bool GetNotUninstallable(ComponentType componentType)
		{
			// Computed as "no matching package is both a non-system app and not uninstallable".
			// System apps never make it false, and a type with no packages gives true.
			return !this.Any(p => (p.ComponentType & componentType) > 0 && !p.IsSystemApp && !p.IsUninstallable);
		}

		/// <summary>
		/// NameOfApplication carries the display name of the package that was being processed when
		/// the inner exception occurred.
		/// </summary>
		public class InstallOrUninstallException : Exception
		{
			public string NameOfApplication { get; set; }

			public InstallOrUninstallException() : base() { }
			public InstallOrUninstallException(string message) : base(message) { }
			public InstallOrUninstallException(string nameOfApplication, string message, Exception inner) : base(message, inner) { NameOfApplication = nameOfApplication; }
		}

        public bool Uninstall(BackgroundWorker worker, AppPackage.RemovalType removalType)
		{
			// Remains empty if the failure happens before the first package starts.
			string currentName = "";
			try
			{
				int counter = 0;
				int total = this.SelectedPackagesForUninstall.Count;
				foreach (AppPackageVM app in SelectedPackagesForUninstall)
				{
					// Cancellation is only checked between packages, so the package in progress
					// always completes.
					// While the cancel question holds the work (PauseEvent reset), the loop waits
					// here until it is answered No or cancellation is requested.
					while (!MainWindow.PauseEvent.WaitOne(100) && !worker.CancellationPending) { }
					if (worker.CancellationPending) return false;
					// CurrentCount is 1-based; for example, the second of four packages reports
					// CurrentCount 2 and TotalCount 4.
					worker.ReportProgress(0, new ActionDialog.Status()
					{ 
						Progress = ActionDialog.Status.ProgressType.Running, 
						Package = app, 
						CurrentCount = counter + 1, 
						TotalCount = total
					});
					currentName = app.DisplayName;
					app.Uninstall(removalType);
					worker.ReportProgress(0, new ActionDialog.Status() { Progress = ActionDialog.Status.ProgressType.FinishedPackage, Package = app });
					counter++;
				}
				worker.ReportProgress(0, new ActionDialog.Status() { Progress = ActionDialog.Status.ProgressType.Finished });
				return true;
			}
			catch (Exception e)
			{
				// Every failure is rethrown wrapped with the package name. A false return
				// therefore means only that the run was cancelled.
				throw new InstallOrUninstallException(currentName, "Error during uninstall", e);
			}
		}

		public bool Install(BackgroundWorker worker)
		{
			string currentName = "";
			try
			{
				int counter = 0;
				// Packages already installed for the current user are excluded from the count and
				// from the loop.
				int total = this.SelectedPackagesForInstall.Count;
				foreach (AppPackageVM app in SelectedPackagesForInstall)
				{
					// Cancellation is only checked between packages, so the package in progress
					// always completes.
					// While the cancel question holds the work (PauseEvent reset), the loop waits
					// here until it is answered No or cancellation is requested.
					while (!MainWindow.PauseEvent.WaitOne(100) && !worker.CancellationPending) { }
					if (worker.CancellationPending) return false;
					worker.ReportProgress(0, new ActionDialog.Status()
					{ 
						Progress = ActionDialog.Status.ProgressType.Running, 
						Package = app, 
						CurrentCount = counter + 1, 
						TotalCount = total
					});
					currentName = app.DisplayName;
					app.Install();
					worker.ReportProgress(0, new ActionDialog.Status() { Progress = ActionDialog.Status.ProgressType.FinishedPackage, Package = app });
					counter++;
				}
				worker.ReportProgress(0, new ActionDialog.Status() { Progress = ActionDialog.Status.ProgressType.Finished });
				return true;
			}
			catch (Exception e)
			{
				throw new InstallOrUninstallException(currentName, "Error during install", e);
			}
		}

		/// <summary>
		/// Refreshes only on an actual change, because RefreshDataGrid rebuilds grouping and
		/// filtering under a wait cursor.
		/// </summary>
		public void SetGroup(bool enabled)
		{
			if (IsGroupEnabled != enabled)
			{
				IsGroupEnabled = enabled;
                RefreshDataGrid();
			}
		}

		public ShowItemsType ShowItems
		{
			get
			{
				return _ShowItems;
			}
			set
			{
				// The new value takes effect through the filter that RefreshDataGrid re-applies.
				if (_ShowItems != value)
				{
					_ShowItems = value;
                    RefreshDataGrid();
				}
			}
		}
	}
}
