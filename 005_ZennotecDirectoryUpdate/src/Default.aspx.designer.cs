namespace Zennotec.DirectoryUpdate
{
    public partial class Default
    {
        protected global::System.Web.UI.WebControls.Label lblPasswodExpirationTitle;
        protected global::System.Web.UI.WebControls.Label lblPasswodExpirationMessage;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnYes;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnNo;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl photoUploadPanel;
        protected global::System.Web.UI.WebControls.Label lblPhotoUploadTitle;
        protected global::System.Web.UI.WebControls.Panel photoUploadContentPanel;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnBrowsePhoto;
        protected global::System.Web.UI.WebControls.FileUpload photoUpload;
        protected global::System.Web.UI.WebControls.Label lblUploadInstruction;
        protected global::System.Web.UI.WebControls.Panel photoUploadErrorPanel;
        protected global::System.Web.UI.WebControls.Label lblPhotoUploadError;
        protected global::System.Web.UI.WebControls.Button btnSetPhoto;
        protected global::System.Web.UI.HtmlControls.HtmlButton btnCancelPhoto;
        protected global::System.Web.UI.WebControls.HiddenField maxFileSize;
        protected global::System.Web.UI.WebControls.HiddenField requireCrop;
        protected global::System.Web.UI.WebControls.HiddenField invalidFileExtension;
        protected global::System.Web.UI.WebControls.HiddenField invalidFileSize;
        protected global::System.Web.UI.WebControls.HiddenField X;
        protected global::System.Web.UI.WebControls.HiddenField Y;
        protected global::System.Web.UI.WebControls.HiddenField W;
        protected global::System.Web.UI.WebControls.HiddenField H;
        protected global::System.Web.UI.WebControls.Panel userInfoPanel;
        protected global::System.Web.UI.WebControls.Panel contentPanel;
        protected global::System.Web.UI.WebControls.ValidationSummary validationSummary;
        protected global::System.Web.UI.WebControls.Panel confirmationMessagePanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmationMessage;
        protected global::System.Web.UI.WebControls.Label lblUserInfoHeader;
        protected global::System.Web.UI.WebControls.LinkButton btnUpdate;
        protected global::System.Web.UI.WebControls.LinkButton btnCancel;
        protected global::System.Web.UI.WebControls.Panel sectionsPanel;
        protected global::System.Web.UI.WebControls.Panel lastUpdatePanel;
        protected global::System.Web.UI.WebControls.Label lblLastUpdate;
        protected global::System.Web.UI.WebControls.Panel errorPanel;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.WebControls.Panel confirmationPanel;
        protected global::System.Web.UI.WebControls.Label lblConfirmation;
        protected global::System.Web.UI.WebControls.LinkButton btnBack;
        protected global::System.Web.UI.WebControls.LinkButton btnLogOff;
        protected global::Telerik.Web.UI.RadAjaxManagerProxy AjaxManagerProxy;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel loadingPanel;
        protected global::Telerik.Web.UI.RadAjaxLoadingPanel smallLoadingPanel;
        protected global::System.Web.UI.WebControls.Image smallLoading;
        protected global::System.Web.UI.Timer confirmationMessageTimer;
        protected global::Zennotec.DirectoryUpdate.PasswordChange passwordChange;
        protected global::Zennotec.DirectoryUpdate.IdentityVerification identityVerification;
        protected global::Zennotec.DirectoryUpdate.GroupManagement groupManagement;
    }
}
