/*
 * Holds a fixed set of licence fields, filled in by one of six constructors that each set only
 * some of them, and builds a list of host and environment descriptions through GetSystemInfo.
 * Fields a constructor does not set keep their defaults: null for the strings and the details
 * sequence, the zero value of LicenceSourceType, and DateTime.MinValue for the issue date. Where a
 * product code is given, the licence key is computed from it rather than passed in.
 */
using System;

using System.Collections.Generic;

using WelroVo.Enums;

using ServiceReference;


#nullable disable

namespace WelroVo

{

    internal sealed class Licence

    {

        private readonly string company;

        private readonly string address;

        private readonly string phone;

        private readonly IEnumerable<string> details;

        private readonly string productCode;

        private readonly string licenceKey;

        private readonly string firstName;

        private readonly string lastName;

        private readonly LicenceActivationMethod activationMethod;

        private readonly LicenceSourceType sourceType;

        private readonly DateTime issueDate;

        private readonly string notes;

        internal string Company => this.company;

        internal string Address => this.address;

        internal string Phone => this.phone;

        internal IEnumerable<string> Details => this.details;

        internal string ProductCode => this.productCode;

        internal string LicenceKey => this.licenceKey;

        internal string FirstName => this.firstName;

        internal string LastName => this.lastName;

        internal LicenceActivationMethod ActivationMethod => this.activationMethod;

        internal LicenceSourceType SourceType => this.sourceType;

        internal DateTime IssueDate => this.issueDate;

        internal string Notes => this.notes;

        /// <summary>
        /// Returns ten "Name = value" lines in a fixed order, mixing machine, user, OS and library
        /// values with this licence's activation method; the machine ids are joined with ", ", so
        /// an empty id list gives "MachineIDs = ".
        /// </summary>
        public ArrayOfString GetSystemInfo()
        {
            ArrayOfString info = new ArrayOfString();
            info.Add("IPs = " + LicenceManager.GetHostAddressList());
            info.Add("Machine = " + Environment.MachineName);
            info.Add("Domain = " + Environment.UserDomainName);
            info.Add("UserName = " + Environment.UserName);
            info.Add(string.Format("Interactive = {0}", Environment.UserInteractive));
            info.Add(string.Format("OS = {0}", Environment.OSVersion));
            info.Add(string.Format("CurrentPlatform = {0}", DicomGlobal.platform));
            info.Add("FileVersion = " + DicomGlobal.FileVersion);
            info.Add(string.Format("ActivationMethod = {0}", this.ActivationMethod));
            info.Add("MachineIDs = " + string.Join(", ", MachineIdProvider.LoadMachineIds()));
            return info;
        }

        internal Licence(
          string A_0,
          string A_1,
          string A_2,
          string A_3,
          string A_4,
          string A_5,
          LicenceActivationMethod A_6,
          LicenceSourceType A_7,
          DateTime A_8,
          string A_9,
          IEnumerable<string> A_10)
        {
            // The code is trimmed before use, so a null code throws here; the key is derived only
            // from a non-empty trimmed code, so a blank or whitespace-only code leaves LicenceKey
            // null.
            this.productCode = A_0.Trim();
            if (!string.IsNullOrEmpty(this.ProductCode))
                this.licenceKey = DicomMediaUtilities.HashStringToHex(this.ProductCode);
            this.firstName = A_1;
            this.lastName = A_2;
            this.company = A_3;
            this.address = A_4;
            this.phone = A_5;
            // The caller's sequence reference is kept as given, so later changes to that
            // collection show through Details.
            this.details = A_10;
            this.activationMethod = A_6;
            this.sourceType = A_7;
            this.issueDate = A_8;
            this.notes = A_9;
        }

        /// <summary>
        /// Sets only names, details and activation method; product code and key stay null.
        /// </summary>
        internal Licence(string A_0, string A_1, LicenceActivationMethod A_2, IEnumerable<string> A_3)
        {
            this.firstName = A_0;
            this.lastName = A_1;
            this.details = A_3;
            this.activationMethod = A_2;
        }

        /// <summary>
        /// Same trimming and key derivation as the full constructor, with everything but the
        /// activation method left at defaults.
        /// </summary>
        internal Licence(string A_0, LicenceActivationMethod A_1)
        {
            this.productCode = A_0.Trim();
            if (!string.IsNullOrEmpty(this.ProductCode))
                this.licenceKey = DicomMediaUtilities.HashStringToHex(this.ProductCode);
            this.activationMethod = A_1;
        }

        /// <summary>
        /// Takes the key directly without hashing, unlike the product-code constructors; the
        /// reversed argument order is what keeps this overload distinct from the string-first one.
        /// </summary>
        internal Licence(LicenceActivationMethod A_0, string A_1)
        {
            this.licenceKey = A_1;
            this.activationMethod = A_0;
        }

        public Licence(LicenceActivationMethod A_0, LicenceSourceType A_1)
        {
            this.activationMethod = A_0;
            this.sourceType = A_1;
        }

        /// <summary>
        /// A key passed alone is stored as is and always marked USER_PROVIDED.
        /// </summary>
        public Licence(string A_0)
        {
            this.activationMethod = LicenceActivationMethod.USER_PROVIDED;
            this.licenceKey = A_0;
        }
    }
}
