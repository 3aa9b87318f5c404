/*
 * Builds and sends HTML notification emails about one directory user, using settings read from XML
 * elements and a template file. Each public SendEmail works out the To list first and sends
 * nothing when it is empty. Otherwise it loads the template, fills in placeholders and calls
 * SendMailMessage, which builds the message in GetMailMessage and sends it over SMTP. The photo
 * attachments are state shared between methods: GetUpdateTable creates them while rendering rows,
 * GetMailMessage attaches them, and the finally block in SendMailMessage disposes them and clears
 * the fields. So a table with a photo must be rendered in the same SendEmail call that sends it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Net;
using System.Net.Mail;
using System.IO;

namespace Zennotec.Common
{
    public class EmailGenerator
    {
        private readonly ADPerson _user;
        /// <summary>
        /// Element whose server and port attributes configure the SMTP client.
        /// </summary>
        private readonly XElement _emailSmtp;
        /// <summary>
        /// Element holding sender, subject, messageBody (templateFile, headers) and the
        /// recipientTo, recipientCc and recipientBcc children that drive recipient selection.
        /// </summary>
        private readonly XElement _emailNotification;
        /// <summary>
        /// Optional element whose addresses attribute adds extra To recipients only, never Cc or
        /// Bcc.
        /// </summary>
        private readonly XElement _templateEmailNotification;
        /// <summary>
        /// Joined to the template file name without a separator, so it must already end with one.
        /// </summary>
        private readonly string _emailTemplateFolder;
        private readonly string _loggedInUser;
        /// <summary>
        /// Set only while a table with a photo field is rendered, and reset to null after every
        /// send attempt.
        /// </summary>
        private Attachment _oldPhoto;
        private Attachment _newPhoto;


        /// <summary>
        /// Only stores references, so a missing element or attribute shows up as an exception at
        /// send time, not here.
        /// </summary>
        public EmailGenerator(ADPerson user, XElement emailSmtp, XElement emailNotification, string emailTemplateFolder, string loggedInUser = "", XElement templateEmailNotification = null)
        {
            _user = user;
            _emailSmtp = emailSmtp;
            _emailNotification = emailNotification;
            _emailTemplateFolder = emailTemplateFolder;
            _loggedInUser = loggedInUser;
            _templateEmailNotification = templateEmailNotification;

        }

        public void SendEmail(string identityVerification = "")
        {
            var recipientTo = GetEmailAddresses("recipientTo");

            if (recipientTo.Length > 0)
            {
                var messageBody = GetMessageBody();

                if (identityVerification.Length > 0)
                {
                    // The verification text is inserted as given, without HTML encoding.
                    messageBody = messageBody.Replace("$identityVerification", identityVerification);
                }

                SendMailMessage(messageBody, recipientTo);
            }

        }

        public void SendEmail(List<Field> table, string tableName, bool includeFieldNames = true, bool includeOrgValue = true, bool includeHeader = true, List<Field> table2 = null, string tableName2 = "")
        {
            // The table is passed along so that a changed manager field can add the new manager as
            // a recipient.
            var recipientTo = GetEmailAddresses("recipientTo", table);
            if (recipientTo.Length > 0)
            {
                var messageBody = GetMessageBody();
                // tableName is the placeholder text in the template that the rendered table
                // replaces.
                messageBody = messageBody.Replace(tableName, GetUpdateTable(table, includeFieldNames, includeOrgValue, includeHeader));

                if (table2 != null)
                {
                    // The second table is rendered with the same column, original-value and header
                    // flags as the first.
                    messageBody = messageBody.Replace(tableName2, GetUpdateTable(table2, includeFieldNames, includeOrgValue, includeHeader));
                }

                SendMailMessage(messageBody, recipientTo);
            }
        }

        public void SendEmail(string groupName, List<GroupMember> memberList)
        {
            var recipientTo = GetEmailAddresses("recipientTo");
            if (recipientTo.Length > 0)
            {
                var messageBody = GetMessageBody();
                // The group name is HTML-encoded, but the rendered table is inserted as built.
                messageBody = messageBody.Replace("$groupName", Encode(groupName));
                messageBody = messageBody.Replace("$updatesTable", GetGroupMemberUpdateTable(memberList));

                SendMailMessage(messageBody, recipientTo);
            }
        }


        private void SendMailMessage(string messageBody, string recipientTo)
        {

            MailMessage mailMsg = null;
            try
            {
                // A port attribute that is not numeric makes Convert.ToInt32 throw, and the catch
                // below rethrows it as a plain Exception.
                var smtp = new SmtpClient
                {
                    Host = _emailSmtp.Attribute("server").Value,
                    Port = Convert.ToInt32(_emailSmtp.Attribute("port").Value)
                };
                // Mono's SmtpClient takes only the network part of <system.net><mailSettings><smtp>
                // from the configuration; a pickup folder named there is applied here as .NET does.
                var smtpSection = System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp") as System.Net.Configuration.SmtpSection;
                if (smtpSection != null && smtpSection.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    smtp.PickupDirectoryLocation = smtpSection.SpecifiedPickupDirectory.PickupDirectoryLocation;
                }

                mailMsg = GetMailMessage(messageBody, recipientTo);

                smtp.Send(mailMsg);

            }
            catch (Exception ex)
            {
                // An empty server attribute produces this message from the SMTP host setter, and
                // it is replaced with the missing-server text.
                if (ex.Message.Contains("This property cannot be set to an empty string"))
                {
                    var errorMessages = new ErrorMessages();
                    throw new Exception(errorMessages.GetMissingSmtpServerErrorMessage());
                }
                else if (ex.Message.Contains("The parameter 'address' cannot be an empty string"))
                {
                    // An empty sender address produces this message when the MailAddress is built,
                    // and it is replaced with the missing-sender text.
                    var errorMessages = new ErrorMessages();
                    throw new Exception(errorMessages.GetMissingSenderAddressErrorMessage());
                }
                else
                    throw new Exception(ex.Message);
            }
            finally
            {
                if (mailMsg != null) mailMsg.Dispose();
                // The photo fields are cleared after disposal so a later send does not attach
                // disposed attachments.
                if (_oldPhoto != null) _oldPhoto.Dispose();
                if (_newPhoto != null) _newPhoto.Dispose();
                _oldPhoto = _newPhoto = null;
            }
        }

        /// <summary>
        /// Cc and Bcc are resolved without the update table, so a newly assigned manager can only
        /// be added to the To list.
        /// </summary>
        private MailMessage GetMailMessage(string messageBody, string recipientTo)
        {
            //sender
            string senderAddress = _emailNotification.Element("sender").Attribute("address").Value;

            string recipientCc = GetEmailAddresses("recipientCc");
            string recipientBcc = GetEmailAddresses("recipientBcc");

            string subject = _emailNotification.Element("subject").Value;

            //mail message
            var mailMessage = new MailMessage
            {
                IsBodyHtml = true,
                Priority = MailPriority.Normal,
                From = new MailAddress(senderAddress),
                Subject = subject
            };
            // Each collection takes the whole comma-separated string built by GetEmailAddresses.
            mailMessage.To.Add(recipientTo);

            if (recipientCc.Length > 0)
                mailMessage.CC.Add(recipientCc);

            if (recipientBcc.Length > 0)
                mailMessage.Bcc.Add(recipientBcc);

            if (_oldPhoto != null)
                mailMessage.Attachments.Add(_oldPhoto);

            if (_newPhoto != null)
                mailMessage.Attachments.Add(_newPhoto);

            mailMessage.Body = messageBody;

            return mailMessage;
        }

        private string GetMessageBody()
        {
            string msgTemplateFile = _emailTemplateFolder + _emailNotification.Element("messageBody").Attribute("templateFile").Value;

            var reader = File.OpenText(msgTemplateFile);
            var messageBody = reader.ReadToEnd();
            reader.Close();

            messageBody = messageBody.Replace("$user", Encode(_user.GetFullName()));

            // When no logged-in user was given, any $updatedBy placeholder stays in the text
            // unchanged.
            if (_loggedInUser.Length > 0)
                messageBody = messageBody.Replace("$updatedBy", Encode(_loggedInUser));

            return messageBody;
        }

        private static string Encode(object value)
        {
            // Convert.ToString turns a null value into an empty string, so null fields render as
            // empty cells.
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        private string GetUpdateTable(List<Field> updatedFields, bool includeFieldNames, bool includeOriginalValue, bool includeHeader)
        {
            var sb = new StringBuilder();
            sb.Append("<table border=\"0\" cellpadding=\"1\" cellspacing=\"1\">");

            // Column widths: with field names and originals there are three columns at 20/40/40
            // percent, with names only two at 30/70, and without names two at 50/50.
            if (includeFieldNames)
            {
                if (includeOriginalValue)
                {
                    sb.Append("<col style=\"width: 20%;\" /><col style=\"width: 40%;\" /><col style=\"width: 40%;\" />");
                }
                else
                {
                    sb.Append("<col style=\"width: 30%;\" /><col style=\"width: 70%;\" />");
                }
            }
            else
            {
                sb.Append("<col style=\"width: 50%;\" /><col style=\"width: 50%;\" />");
            }

            if (includeHeader)
            {
                sb.Append("<tr class=\"headerRow\">");

                // Header cells come from the attributes of the headers element in document order,
                // and their values are written without encoding.
                var headers = _emailNotification.Element("messageBody").Element("headers").Attributes();

                foreach (var header in headers)
                {
                    sb.Append("<td>");
                    sb.Append(header.Value);
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }

            foreach (var updatedField in updatedFields)
            {
                sb.Append("<tr>");

                if (includeFieldNames)
                {
                    sb.Append("<td class=\"fieldNameColumn\">");
                    // Labels are written unencoded, while the old and new text values below are
                    // encoded.
                    sb.Append(updatedField.Label);
                    sb.Append("</td>");
                }

                sb.Append("<td>");

                // Example with both flags set, Label "Title", OldText "Clerk" and Text "Manager"
                // give a row whose cells are Title, Clerk and Manager.
                if (updatedField.Id != "photo")
                {
                    if (includeOriginalValue)
                    {
                        sb.Append(Encode(updatedField.OldText));
                        sb.Append("</td><td>");
                    }

                    sb.Append(Encode(updatedField.Text));
                }
                else
                {
                    // A photo row always emits two value cells, whatever includeOriginalValue is.
                    // Each image is referenced by a cid that matches the ContentId of its
                    // attachment.
                    if (updatedField.OldValue != null)
                    {

                        // The cast throws if the photo value is not a byte array.
                        var byteArray = (byte[])updatedField.OldValue;

                        var memStream = new MemoryStream(byteArray);
                        _oldPhoto = new Attachment(memStream, "oldPhoto.jpg", "image/jpeg");
                        _oldPhoto.ContentId = "old_photo_content_id";

                        sb.Append("<img src=\"cid:old_photo_content_id\">");
                    }
                    sb.Append("</td><td>");
                    if (updatedField.Value != null)
                    {
                        var byteArray = (byte[])updatedField.Value;
                        var memStream = new MemoryStream(byteArray);
                        _newPhoto = new Attachment(memStream, "newPhoto.jpg", "image/jpeg");
                        _newPhoto.ContentId = "new_photo_content_id";

                        sb.Append("<img src=\"cid:new_photo_content_id\">");
                    }
                }
                sb.Append("</td></tr>");

            }
            sb.Append("</table>");

            return sb.ToString();
        }

        private string GetGroupMemberUpdateTable(List<GroupMember> memberList)
        {


            var sb = new StringBuilder();
            sb.Append("<table border=\"0\" cellpadding=\"1\" cellspacing=\"1\">");

            sb.Append("<col style=\"width: 60%;\" /><col style=\"width: 40%;\" />");


            sb.Append("<tr class=\"headerRow\">");

            // The header row is always written here; there is no flag to leave it out.
            var headers = _emailNotification.Element("messageBody").Element("headers").Attributes();

            foreach (var header in headers)
            {
                sb.Append("<td>");
                sb.Append(header.Value);
                sb.Append("</td>");
            }
            sb.Append("</tr>");


            foreach (var member in memberList)
            {
                sb.Append("<tr>");

                sb.Append("<td>");
                // The action text is written as is, and only the display name is HTML-encoded.
                sb.Append(member.ActionText);
                sb.Append("</td>");

                sb.Append("<td>");
                sb.Append(Encode(member.DisplayName));
                sb.Append("</td>");

                sb.Append("</tr>");

            }
            sb.Append("</table>");

            return sb.ToString();
        }

        private string GetEmailAddresses(string recipientType, List<Field> table = null)
        {
            // The user's mail property must not be null, because its Length is read below.
            var email = _user.GetProperty("mail");
            var addresses = new StringBuilder();

            // The recipient element must carry user and addresses attributes, because reading
            // Value on a missing attribute throws. The manager attribute is optional.
            if (Utility.IsTrue(_emailNotification.Element(recipientType).Attribute("user").Value) && email.Length > 0)
            {
                addresses.Append(email);
                addresses.Append(",");
            }

            var managerAttribute = _emailNotification.Element(recipientType).Attribute("manager");
            if (managerAttribute != null && Utility.IsTrue(managerAttribute.Value))
            {
                // The current manager is added, and, when the update table has a manager field
                // with a value, the new manager found by that DN is added as well.
                var managerEmail = _user.ManagerEmail;
                if (managerEmail.Length > 0)
                {
                    addresses.Append(managerEmail);
                    addresses.Append(",");
                }

                var newManagerEmail = "";
                if (table != null)
                {
                    var managerField = table.Find(x => x.Id == "manager");
                    if (managerField != null && managerField.Value != null)
                    {
                        var managerDn = managerField.Value.ToString();

                        ADPerson manager = _user.GetManager(managerDn);
                        if (manager != null) newManagerEmail = manager.EmailAddress;

                        if (newManagerEmail.Length > 0)
                        {
                            addresses.Append(newManagerEmail);
                            addresses.Append(",");
                        }
                    }
                }

            }

            // Example: a user address "a@x", a manager "m@x" and addresses "b@x; c@x" give
            // "a@x,m@x,b@x, c@x" after the final trim. Addresses are not de-duplicated.
            var addr = _emailNotification.Element(recipientType).Attribute("addresses").Value;

            if (addr.Length > 0)
            {
                addr = addr.Replace(';', ',').Trim();
                addresses.Append(addr);
                addresses.Append(",");
            }

            if (recipientType == "recipientTo" && _templateEmailNotification != null)
            {
                string templateAddresses = _templateEmailNotification.Attribute("addresses").Value;
                if (templateAddresses.Length > 0)
                {
                    templateAddresses = templateAddresses.Replace(';', ',').Trim();
                    addresses.Append(templateAddresses);
                }
            }

            // Removes the separator left after the last part. An empty result makes the callers
            // skip sending.
            return addresses.ToString().TrimEnd(',');
        }


    }
}
