namespace BctCore.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Manage the OC Mailbox controls available
    /// </summary>
    public class OcMailboxModel : IOcMailboxModel
    {
        /// <summary>
        /// Holds a record object that can be used to report mailbox info
        /// </summary>
        public class MailboxData
        {   
            /// <summary>
            /// Gets or sets the read command
            /// </summary>
            public string ReadCommand { set; get; }

            /// <summary>
            /// Gets or sets the write command
            /// </summary>
            public string WriteCommand { set; get; }

            /// <summary>
            /// Gets or sets the param1
            /// </summary>
            public string Param1 { set; get; }

            /// <summary>
            /// Gets or sets the param2
            /// </summary>
            public string Param2 { set; get; }

            /// <summary>
            /// Gets or sets the expected return value
            /// </summary>
            public string ExpectedReturn { set; get; }
        }

        /// <summary>
        /// Our OC Mailboxes
        /// </summary>
        private IOcMailboxAccess mailboxAccess;

        /// <summary>
        /// Initializes a new instance of the <see cref="OcMailboxModel"/> class.
        /// </summary>
        /// <param name="mailboxAccess"> The OC Mailbox fields</param>
        public OcMailboxModel(IOcMailboxAccess mailboxAccess)
        {
            this.OcMailboxItems = new List<OcMailboxItem>();
            this.mailboxAccess = mailboxAccess;
        }

        #region IOcMailboxModelEntry Members

        /// <summary>
        /// Gets the OC Mailbox data
        /// </summary>
        public List<OcMailboxItem> OcMailboxItems { get; private set; }

        #endregion


        /// <summary>
        /// Read the CPU info
        /// </summary>
        /// <returns>The CPU data</returns>
        public string ReadCpuInfo()
        {
            string mailboxData = string.Empty;

            mailboxData += "[OCMAILBOXCOMMANDS]\r\n";
            List<MailboxData> commandData = new List<MailboxData>();

            // Every enumerated field is tried; failures are swallowed so one field cannot stop the
            // table.
            foreach (var field in Enum.GetValues(typeof(MailboxFieldId)))
            {
                try
                {
                    if (this.mailboxAccess.IsMailboxValidForThisPlatform((MailboxFieldId)field))
                    {
                        MailboxFieldInfo info = this.mailboxAccess.GetFieldInfo((MailboxFieldId)field);

                        var mailData = new MailboxData
                        {
                            ReadCommand = string.Format("0x{0:X}", info.ReadCommand),
                            WriteCommand = string.Format("0x{0:X}", info.WriteCommand),
                            Param1 = string.Format("0x{0:X}", info.Param1),
                            Param2 = string.Format("0x{0:X}", info.Param2),
                            ExpectedReturn = string.Format("0x{0:X}", this.mailboxAccess.ReadWholeMailboxValue((MailboxFieldId)field))
                        };

                        // Don't add duplicates
                        if (commandData.FirstOrDefault(p => p.ReadCommand == mailData.ReadCommand && p.WriteCommand == mailData.WriteCommand && p.Param1 == mailData.Param1 && p.Param2 == mailData.Param2) == null)
                        {
                            commandData.Add(mailData);
                        }
                    }
                }
                catch
                {
                    // Some commands are valid for a platform, but their field may not exist.  Just continue if there is an exception
                }
            }

             mailboxData += TableReader<MailboxData>.WriteItems(commandData);

             return mailboxData;
        }

        /// <summary>
        /// Initializes OC Mailbox info
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Set when the model is built without a mailbox access; the access is then resolved
            // from the container.
            if (this.mailboxAccess == null)
            {
                this.mailboxAccess = IoC.Resolve<IOcMailboxAccess>();
            }

            foreach (var field in Enum.GetValues(typeof(MailboxFieldId)))
            {
                try
                {
                    var item = new OcMailboxItem()
                    {
                        XtuName = field.ToString()
                    };

                    // Fields that are not valid on this platform are left out of the list
                    // altogether.
                    if (this.mailboxAccess.IsMailboxValidForThisPlatform((MailboxFieldId)field))
                    {
                        item.BiosName = this.mailboxAccess.GetFieldInfo((MailboxFieldId)field).Name;
                        // A read that throws skips this field alone; the loop goes on with the
                        // next.
                        item.Value = (int)this.mailboxAccess.ReadMailboxValue((MailboxFieldId)field);

                        this.OcMailboxItems.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception when working with field: " + ((MailboxFieldId)field).ToString());
                }
            }
        }
    }
}
