using System;
using System.Net.Mail;
using LibDcAgent;

namespace Monitor
{
    //
    // Mail to the administrator through the SMTP server of the notification settings
    //
    public class AdminEmail
    {
        private NotificationConfig _cfg;

        public void Initialize(NotificationConfig cfg)
        {
            _cfg=cfg;
        }

        public void SendMail(string subject,string body,string attachmentPath)
        {
            MailMessage msg=new MailMessage(_cfg.SenderAddress,_cfg.Recipient,subject,body);
            if(attachmentPath != null) {
                msg.Attachments.Add(new Attachment(attachmentPath));
            }

            SmtpClient smtp=new SmtpClient(_cfg.ServerAddress,_cfg.Port);
            smtp.Send(msg);
            msg.Dispose();
        }
    }
}
