/*
 * Collects a password for a Content Navigator URL, desktop id and user name shown in read-only
 * fields, then stores the entry. The caller fills those fields with setDesktopConfig, shows the
 * form, and afterwards reads the "cancelled" entry that the form writes into the dictionary it was
 * given. OK is enabled only while the password box holds text. Pressing it adds a new desktop
 * record, or updates the SSO flag of a matching one, then saves the credentials and rewrites the
 * desktop XML file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using EditClient;


namespace IBM.ECM.EditClient.Core
{
    public partial class ICNDesktopCredential : Form
    {
        private Dictionary<string, bool> paramDic;

        public ICNDesktopCredential(Dictionary<string, bool> dic)
        {
            InitializeComponent();
            this.paramDic = dic;
            // The password box takes its accessible name and description from the "Password:"
            // label text.
            this.txt_desktopPassword.IsAccessible = true;
            this.txt_desktopPassword.AccessibleName = this.label2.Text;
            this.txt_desktopPassword.AccessibleDescription = this.label2.Text;
        }

        public void setDesktopConfig(string navigatorURL, string desktopId, string userId)
        {
            txt_ICNURL.Text = navigatorURL;
            txt_desktopId.Text = desktopId;
            // userId must not be null. Lowercasing it means the lookup in btnOk_Click compares
            // against the lowercase name.
            txt_desktopUsername.Text = userId.ToLower();
            // Clearing the box raises TextChanged, which disables OK until a password is typed.
            txt_desktopPassword.Text = "";
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            DesktopXML xml = DesktopXML.Instance();
            DesktopINFO desktopConfig = new DesktopINFO();
            desktopConfig.NavigatorURL = txt_ICNURL.Text;
            desktopConfig.DesktopId = txt_desktopId.Text;
            desktopConfig.UserName = txt_desktopUsername.Text;
            desktopConfig.Password = txt_desktopPassword.Text;
            desktopConfig.UseSSO = false;

            // A match needs all three fields equal, compared case-sensitively.
            DesktopINFO desktopInfo = xml.DesktopINFOList.Find(member => {
                if (member.NavigatorURL.Equals(desktopConfig.NavigatorURL) && member.DesktopId.Equals(desktopConfig.DesktopId) && member.UserName.Equals(desktopConfig.UserName))
                {
                    return true;
                }
                return false;
            });

            // When a match exists only its SSO flag is set from this entry; the password reaches
            // storage through the credentials saved below.
            if(desktopInfo == null)
            {
                xml.AddDesktopInfotoList(desktopConfig);
            }
            else
            {
                desktopInfo.UseSSO = desktopConfig.UseSSO;
            }

            CredentialsUtil.SaveCredentials(desktopConfig);

            xml.WriteXML(".Desktop.xml");
            // This is set before Close so the caller can read the outcome once the form has
            // closed.
            paramDic["cancelled"] = false;

            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            paramDic["cancelled"] = true;
            this.Close();
        }

        private void txt_desktopPassword_TextChanged(object sender, EventArgs e)
        {
            btnOKStatus();
        }

        private void btnOKStatus()
        {
            if (txt_desktopPassword.Text.Length > 0)
            {
                btnOk.Enabled = true;
            }
            else
            {
                btnOk.Enabled = false;
            }
        }
    }

}
