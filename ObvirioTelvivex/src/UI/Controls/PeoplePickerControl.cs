using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Obvirio.Telvivex.RemoteAccess.SP;
using Telerik.WinControls.UI;
using Obvirio.Telvivex.UI.PeoplePicker;
using Obvirio.Telvivex.DA;

namespace Obvirio.Telvivex.UI.Controls
{
	internal partial class PeoplePickerControl : UserControl
	{
		/// <summary>
		/// Publish if selected users have changed.
		/// </summary>
		public event EventHandler UsersChanged;

		public PeoplePickerControl()
		{
			InitializeComponent();

			uxPickerList.UsersChanged += new System.EventHandler(UsersChangedProxy);

			uxPickerList.SizeChanged += new EventHandler(uxPickerList_SizeChanged);
		}

		void uxPickerList_SizeChanged(object sender, EventArgs e)
		{
			// Keeps this control as tall as the list while the list grows with added names.
			Height = uxPickerList.Height;
		}

		[Browsable(false)]
		public String SiteUrl { get; set; }

		[Browsable(false)]
		public int ScopeId { get; set; }


		private int _maxSelection;

		/// <summary>
		/// Maximum number of users to select.
		/// </summary>
		[Description("Maximum number of selectable items")]
		public int MaxSelection { get { return _maxSelection; } set { _maxSelection = value; if (_maxSelection > 1) { uxPick.Text = "++"; } else { uxPick.Text = "+1"; } } }

		

		/// <summary>
		/// Users in the binded control.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public IEnumerable<User> Users
		{
			get
			{
				// Items that are not PickerItem<User> are silently left out.
				return uxPickerList.Users.OfType<PickerItem<User>>().Select(p => p.Data);
			}
			set
			{
				uxPickerList.Users = from u in value select (IPickerItem)new PickerItem<User> { DisplayName = u.Name, Identity = u.Id, Data = u };
			}
		}
		
		private void UsersChangedProxy(object sender, EventArgs args)
		{
			EventHandler handler = UsersChanged;
			if ((handler != null))
			{
				// Re-raises with this control as sender, so listeners never see the inner list.
				handler(this, args);
			}
		}

		private void uxPick_Click(object sender, EventArgs e)
		{
			UserGroupSelector ug = new UserGroupSelector(SiteUrl, ScopeId);
			DialogResult res = ug.ShowDialog();
			if (res == System.Windows.Forms.DialogResult.OK)
			{
				// Copies the current selection so the dialog result is merged, not substituted.
				var cur_users = new List<User>(Users);
				foreach (var u in ug.SelectedUsers)
				{
					// Users are matched by Id, so a pick already present is skipped even if it is
					// a different object.
					if (cur_users.FirstOrDefault(i => i.Id == u.Id) == null)
					{
						cur_users.Add(u);
					}
				}


				// Existing users come first, so when the merged list exceeds MaxSelection the
				// newest picks are dropped: with 2 chosen, 3 new and MaxSelection 4, only the
				// first 2 new are kept. A MaxSelection of zero or less means no limit.
				Users = (MaxSelection > 0 ? cur_users.Take(MaxSelection) : cur_users).ToList();
			}
		}
	}
}
