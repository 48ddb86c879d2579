/*
 * Opens a window by type, modeless or as an owned dialog returning bool.
 */
using System.Windows;

namespace NotificationViewer.Services
{
	public interface IWindowManager
	{
		void Show<TWindow>() where TWindow : Window;

		bool ShowDialog<TWindow>(Window owner) where TWindow : Window;
	}
}
