/*
 * Holds nine account-permission flags, each false until set, and copies them into a transaction
 * XML element. setFields obtains the "SecurityFields" element from the given transaction element
 * through getElement. It writes each flag as a boolean attribute named after its property and
 * returns that element. Clear sets all nine flags back to false.
 */
using System.Xml;

using BRITETECUtils = cyredex.CIPUtils;

namespace cyredex
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class SecurityFields: ISecurityFields
    {
        /// <summary>
        /// The backing fields start false, so a new instance matches the state that Clear produces.
        /// </summary>
        private bool m_PreventOneTimeTransaction = false;
        private bool m_PreventAddAccount = false;
        private bool m_PreventDeleteAccount = false;
        private bool m_PreventChangeExpDate = false;
        private bool m_PreventSetDefault = false;
        private bool m_PreventChangeName = false;
        private bool m_PreventTestAVS = false;
        private bool m_PreventUseChecks = false;
        private bool m_PreventSchedulePayments = false;

        /// <summary>
        /// The constructor is internal, so instances can be created only inside this assembly. No
        /// setup is needed because the field initializers already give the cleared state.
        /// </summary>
        internal SecurityFields()
        {
        }

        public bool PreventOneTimeTransaction
        {
            get { return m_PreventOneTimeTransaction; }
            set { m_PreventOneTimeTransaction = value; }
        }

        public bool PreventAddAccount
        {
            get { return m_PreventAddAccount; }
            set { m_PreventAddAccount = value; }
        }

        public bool PreventDeleteAccount
        {
            get { return m_PreventDeleteAccount; }
            set { m_PreventDeleteAccount = value; }
        }

        public bool PreventChangeExpDate
        {
            get { return m_PreventChangeExpDate; }
            set { m_PreventChangeExpDate = value; }
        }

        public bool PreventSetDefault
        {
            get { return m_PreventSetDefault; }
            set { m_PreventSetDefault = value; }
        }

        public bool PreventChangeName
        {
            get { return m_PreventChangeName; }
            set { m_PreventChangeName = value; }
        }

        public bool PreventTestAVS
        {
            get { return m_PreventTestAVS; }
            set { m_PreventTestAVS = value; }
        }

        public bool PreventUseChecks
        {
            get { return m_PreventUseChecks; }
            set { m_PreventUseChecks = value; }
        }

        public bool PreventSchedulePayments
        {
            get { return m_PreventSchedulePayments; }
            set { m_PreventSchedulePayments = value; }
        }

        public void Clear()
        {
            // One chained assignment: false is assigned to PreventSchedulePayments first, then
            // passed leftward through each setter.
            PreventOneTimeTransaction =
            PreventAddAccount =
            PreventDeleteAccount =
            PreventChangeExpDate =
            PreventSetDefault =
            PreventChangeName =
            PreventTestAVS =
            PreventUseChecks =
            PreventSchedulePayments = false;
        }

        internal XmlElement setFields(XmlElement elemTrans)
        {
            // The attribute names are literal strings spelled like the properties. Renaming a
            // property therefore leaves its XML name unchanged, while changing a string changes
            // what the receiver of the XML sees.
            XmlElement elemFields = BRITETECUtils.getElement(elemTrans, "SecurityFields");

            BRITETECUtils.setBooleanAttribute(elemFields, "PreventOneTimeTransaction", PreventOneTimeTransaction);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventAddAccount", PreventAddAccount);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventDeleteAccount", PreventDeleteAccount);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventChangeExpDate", PreventChangeExpDate);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventSetDefault", PreventSetDefault);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventChangeName", PreventChangeName);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventTestAVS", PreventTestAVS);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventUseChecks", PreventUseChecks);
            BRITETECUtils.setBooleanAttribute(elemFields, "PreventSchedulePayments", PreventSchedulePayments);

            // The returned element is the same one the attributes were written to.
            return elemFields;
        }
    }
}
