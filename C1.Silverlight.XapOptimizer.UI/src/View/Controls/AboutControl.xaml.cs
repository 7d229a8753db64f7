/*
 * Shows the build number and current license state in an about panel, and sends its buttons and
 * links either to license activation or to external pages. The constructor fills in the build text
 * and calls RefreshActivation once. It also subscribes RefreshActivation to every property change
 * on Settings.Default, so the panel follows license changes made elsewhere. RefreshActivation
 * picks one of three layouts from the result of XapOptimizerLicensing.GetLicense: valid, trial
 * with days left, or neither. The close button does not remove the control itself; it only raises
 * the Closed event for whatever hosts it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using C1.Silverlight.XapOptimizer.UI.Properties;
using C1.Silverlight.XapOptimizer.Licensing;
using C1.Util.Licensing;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
	/// <summary>
	/// Activation and licensing window
	/// </summary>
	public partial class AboutControl : UserControl
	{
		#region Initialization

		/// <summary>
		/// Creates a new instance of the <see cref="AboutControl"/> class.
		/// </summary>
		public AboutControl()
		{
			InitializeComponent();
			this.txtBuild.Text = GetVersionNumber();
			RefreshActivation();
			// The lambda ignores which property changed, so any settings change causes a full
			// refresh; this class never unsubscribes it.
			Settings.Default.PropertyChanged += (s, e) => RefreshActivation();
		}

		/// <summary>
		/// Sets texts and visibilities for three cases. A valid license shows the owner name, key
		/// and company with the licensed actions. Otherwise the fields are cleared and the
		/// unlicensed actions appear with either the trial message or the unlicensed message.
		/// </summary>
		private void RefreshActivation()
		{
			LicenseInfo lic = XapOptimizerLicensing.GetLicense();

			if (lic.LicenseStatus == LicenseStatus.Valid)
			{
				this.txtLicenseName.Text = lic.License.UserName;
				this.txtLicenseNumber.Text = lic.License.Key;
				this.txtLicenseCompany.Text = lic.License.CompanyName;
				this.licensedActions.Visibility = Visibility.Visible;
				this.unlicensedActions.Visibility = Visibility.Collapsed;
				this.unlicensedMessage.Visibility = Visibility.Collapsed;
				this.trialMessage.Visibility = Visibility.Collapsed;
				labelLicenseTitle.Visibility = Visibility.Visible;
				labelLicenseCompany.Visibility = Visibility.Visible;
				labelLicenseName.Visibility = Visibility.Visible;
				labelLicenseNumber.Visibility = Visibility.Visible;
			}
			else
			{
				// Clearing the fields stops details from an earlier valid license from lingering
				// after the status changes.
				this.txtLicenseName.Text = "";
                this.txtLicenseNumber.Text = "";
				this.txtLicenseCompany.Text = "";

				// A count of zero or below, such as an expired trial, falls through to the
				// unlicensed layout.
				if (lic.EvaluationDaysLeft > 0)
				{
					this.licensedActions.Visibility = Visibility.Collapsed;
					this.unlicensedActions.Visibility = Visibility.Visible;
					this.unlicensedMessage.Visibility = Visibility.Collapsed;
					this.trialMessage.Visibility = Visibility.Visible;
					// The resource string is used as a format with the day count as its only
					// argument, so with 5 days left any {0} in it becomes 5.
					this.trialMessageTxt.Text = string.Format(
						global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_LABEL_TRIAL,
						lic.EvaluationDaysLeft);
					labelLicenseTitle.Visibility = Visibility.Collapsed;
					labelLicenseCompany.Visibility = Visibility.Collapsed;
					labelLicenseName.Visibility = Visibility.Collapsed;
					labelLicenseNumber.Visibility = Visibility.Collapsed;
				}
				else
				{
					this.licensedActions.Visibility = Visibility.Collapsed;
					this.unlicensedActions.Visibility = Visibility.Visible;
					this.unlicensedMessage.Visibility = Visibility.Visible;
					this.trialMessage.Visibility = Visibility.Collapsed;
					labelLicenseTitle.Visibility = Visibility.Collapsed;
					labelLicenseCompany.Visibility = Visibility.Collapsed;
					labelLicenseName.Visibility = Visibility.Collapsed;
					labelLicenseNumber.Visibility = Visibility.Collapsed;
				}
			}
		}

		private string GetVersionNumber()
		{
			return App.GetVersionNumber(this.GetType());
		}

		#endregion

		#region AboutControl

		/// <summary>
		/// Event fired when the close button is clicked
		/// </summary>
		public event EventHandler Closed;

		/// <summary>
		/// Method to invoke the <see cref="Closed"/> event.
		/// </summary>
		public void OnClosed()
		{
			// The null check skips raising the event when no handler is attached.
			if (Closed != null)
			{
				Closed(this, EventArgs.Empty);
			}
		}

		#endregion

		#region button & link actions

		private void close_Click(object sender, RoutedEventArgs e)
		{
			OnClosed();
		}

		private void linkEula_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Each link and button handler passes a resource URL and a title or description to
			// ExternalActions.OpenUrl.
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.EULA_URL, global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.EULA_FILE_DESCRIPTION);
		}

		private void linkForum_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.FORUM_URL, global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.FORUM_TITLE);
		}

		private void linkC1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.C1_WEBSITE_URL, global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.C1_WEBSITE_TITLE);
		}

		private void activate_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Any exception from activation is shown as a message rather than propagated. The
				// refresh below runs either way, so the panel reflects whatever state activation
				// left.
				XapOptimizerLicensing.Activate();
			}
			catch (Exception ex)
			{
				App.WriteMessage(ex.Message, false);
			}
			RefreshActivation();
		}

		private void purchase_Click(object sender, RoutedEventArgs e)
		{
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_C1_PURCHASE_URL,
				global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_WINDOWS_PURCHASE);
		}

		private void register_Click(object sender, RoutedEventArgs e)
		{
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_C1_REGISTER_URL,
				global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_WINDOWS_REGISTER);
		}

		private void linkOnlineVersion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.C1_XAPOPTIMIZER_URL,
				global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_WINDOWS_XAP_ONLINE);
		}

		private void linkGrapecity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The same resource is passed as both the URL and its description.
			ExternalActions.OpenUrl(global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_GRAPECITY_URL, global::C1.Silverlight.XapOptimizer.UI.Properties.Resources.ABOUT_GRAPECITY_URL);
		}

		#endregion
	}
}
