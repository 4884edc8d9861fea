/*
 * Lets an extranet user change a password. btnOK_Click finds the user item by name, checks the
 * current password through ExtranetSecurity.Login, stores the new password in the item's latest
 * version and starts an extranet publish. btnCancel_Click closes the window.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Sitecore;

namespace melnobex.LDAP.sitecore_modules.LDAP.Client
{
	/// <summary>
	/// Summary description for ChangePassword.
	/// </summary>
	public class ChangeExtranetPassword : System.Web.UI.Page
	{
		#region Designer stuff....
		protected System.Web.UI.WebControls.Label lblUID;
		protected System.Web.UI.WebControls.Label lblPW;
		protected System.Web.UI.WebControls.TextBox txtPW;
		protected System.Web.UI.WebControls.Label lblNewPW;
		protected System.Web.UI.WebControls.TextBox txtNewPW;
		protected System.Web.UI.WebControls.Label lblConfirm;
		protected System.Web.UI.WebControls.TextBox txtConfirm;
		protected System.Web.UI.WebControls.Button btnOK;
		protected System.Web.UI.WebControls.Button btnCancel;
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.TextBox txtUID;
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion 
		#endregion

		#region "\\"
		private void Page_Load(object sender, System.EventArgs e)
		{
		}
		#endregion

		#region Code
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// The typed user id is appended directly to the extranet users path; a null item means
			// there is no such user.
			IMasterItem extranetitem = Sitecore.MasterFactory.GetItem("/sitecore/Security/Extranet/Users/" + txtUID.Text);
			if (extranetitem != null)
			{
				string uid = txtUID.Text;
				if (Sitecore.ExtranetSecurity.Login(uid, txtPW.Text))
				{
					// An empty new password and a confirmation that differs both lead to the same
					// message below.
					if ((txtNewPW.Text != "") && (txtNewPW.Text == txtConfirm.Text))
					{
						// The typed new password is set on the Password field of the latest
						// version. Then a publish named "ExtranetPublish" is started, and the
						// startup script alerts the user and closes the popup.
						extranetitem.GetLatestVersion().SetFieldValue("Password", txtNewPW.Text);
						Sitecore.MasterFactory.GetPublisher().StartPublish(false, "ExtranetPublish");
						this.Page.RegisterStartupScript("close", "<script>alert(\"Din adgangskode er skiftet.\");window.close();</script>");
					}
					else
					{
						lblError.Visible = true;
						lblError.Text = "Gentagelsen af din nye adgangskode passer ikke overens med din nye adgangskode.";
					}
				}
				else
				{
					lblError.Visible = true;
					lblError.Text = "Din eksisterende adgangskode er forkert";
				}
			}
			else
			{
				lblError.Visible = true;
				lblError.Text = "Dit brugernavn eller adgangskode er forkert eller også er du ikke oprettet som bruger.";
			}
		}

		/// <summary>
		/// Closes the popup through a startup script without changing anything.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Page.RegisterStartupScript("close", "<script>window.close();</script>");
		}
		#endregion
	}
}
