/*
 * Binds the server's license to the machine. Three hardware identifiers are reduced to 14-digit
 * digests, and an activation key is checked against those digests and a product key. The product
 * key, activation key, activation info and port are kept in an XML settings file under the common
 * application data folder. A separate bin file keeps an encoded copy of the activation data plus
 * the product key and the number of remaining days. CheckNewLicense installs a key, either fetched
 * over HTTP or passed in, and writes both stores. IsActivated later re-validates the stored key,
 * recomputes the remaining days and rewrites the bin file; the license type, client count and day
 * properties hold parsed values only after ValidateActivationKey succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Cache;
using System.Text.RegularExpressions;

namespace GarsaNex.PAW.LicenseServer
{
    public class LicenseManager
    {
        /// <summary>
        /// Root element name of the settings XML; every XPath below begins with "/" plus this
        /// value, and it also forms part of the bin file name.
        /// </summary>
        private static string _productTitle = "PAWServer";
        /// <summary>
        /// Sent as the app query parameter of the online activation request.
        /// </summary>
        private static string _itemNumber = "00002";
        /// <summary>
        /// Exact length a product key must have in ValidateActivationKey; ReadDate's callers also
        /// read this many characters after the ';' in the bin data.
        /// </summary>
        public static int KEY_SIZE = 10;
        public static int CHECKSUM_SIZE = 5;
        /// <summary>
        /// Length of the type prefix that starts each of the three colon-separated identity
        /// segments: 9 characters for new-format keys, 7 for old-format ones (type 8).
        /// </summary>
        public static int KEYTYPE_SIZE = 9;
        public static int OLD_KEYTYPE_SIZE = 7;
        public static int MAC_CHECKSUM_SIZE = 14;
        /// <summary>
        /// Evaluates to 5 + 9 + 14 + 10 = 38, and the old-format size below to 5 + 7 + 14 + 10 =
        /// 36.
        /// </summary>
        public static int ACTIVATION_CODE_SIZE = LicenseManager.CHECKSUM_SIZE + LicenseManager.KEYTYPE_SIZE + LicenseManager.MAC_CHECKSUM_SIZE + LicenseManager.KEY_SIZE;
        public static int OLD_ACTIVATION_CODE_SIZE = LicenseManager.CHECKSUM_SIZE + LicenseManager.OLD_KEYTYPE_SIZE + LicenseManager.MAC_CHECKSUM_SIZE + LicenseManager.KEY_SIZE;

        /// <summary>
        /// Set from the type digit in ValidateActivationKey and read by ValidateSingleKey; a type
        /// digit other than 8 or 0 leaves the previous value in place.
        /// </summary>
        bool isOld = false;

        /// <summary>
        /// After the constructor runs, these hold 14-digit digests from GetChecksum, not the raw
        /// hardware identifiers.
        /// </summary>
        string mac = string.Empty;
        string diskId = string.Empty;
        string processorId = string.Empty;
        /// <summary>
        /// Filled from the settings file by GetUri the first time it is blank.
        /// </summary>
        string port = string.Empty;

        /// <summary>
        /// Stay -1 until a validation succeeds and parses them from the activation key; IsActivated
        /// later overwrites remainDay with the recomputed day count.
        /// </summary>
        int licensetype = -1;
        int allowClient = -1;
        int remainDay = -1;

        

        /// <summary>
        /// Digests joined in the order processor, disk, MAC, the same order
        /// GetActivationKeyOverInternet sends them after the product key.
        /// </summary>
        public string GetSystemInfo
        {
            get { return (this.processorId + this.diskId + this.mac); }
        }

        public string GetUri
        {
            get
            {
                string uri = string.Empty;
                if (string.IsNullOrEmpty(port.Trim()))
                {
                    GetServerPort(out port);
                }

                string hostIP = LocalIPAddress();
                int tmpPort;

                if (int.TryParse(port.Trim(), out tmpPort) && !string.IsNullOrWhiteSpace(hostIP))
                {
                    uri = string.Format("net.tcp://{0}:{1}", hostIP, port);
                }
                else if (int.TryParse(port.Trim(), out tmpPort))
                {
                    uri = string.Format("net.tcp://localhost:{0}", port);
                }
                else if (!string.IsNullOrWhiteSpace(hostIP))
                {
                    uri = string.Format("net.tcp://{0}:48802", hostIP);
                }
                else
                {
                    uri = "net.tcp://localhost:48802";
                }

                return uri;
            }
        }

        private string LocalIPAddress()
        {
            // Walks the host's IPv4 addresses and returns the first one bound to some network
            // interface that has a default gateway, skipping addresses starting with "169" or
            // "0."; returns null when none qualifies, which makes GetUri fall back to localhost.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            UnicastIPAddressInformation mostSuitableIp = null;
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        var properties = ni.GetIPProperties();
                        mostSuitableIp = properties.UnicastAddresses.Where(cc => cc.Address.Equals(ip)).FirstOrDefault();
                        if (mostSuitableIp != null && properties.GatewayAddresses.FirstOrDefault() != null
                            && ip != null && !ip.ToString().StartsWith("169") && !ip.ToString().StartsWith("0."))
                        {
                            return ip.ToString();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string when the settings file or its Key node is missing.
        /// </summary>
        public string GetProductkey
        {
            get
            {
                string key = string.Empty;
                GetProductKey(out key);
                return key;
            }
        }

        public int GetLicenseType
        {
            get { return this.licensetype; }
        }

        public int AllowClient
        {
            get { return this.allowClient; }
        }

        public int RemainDay
        {
            get { return this.remainDay; }
        }

        /// <summary>
        /// Loaded settings document cached after the first successful load; it stays null while the
        /// file does not exist.
        /// </summary>
        private XmlDocument settingFile;
        private string settingsFilePath;
        private string binFilePath;

        /// <summary>
        /// Number of identity matches a key needs: starts at 1 and rises by one for each hardware
        /// identifier that could not be read, so a machine missing its MAC requires two of the
        /// three segments to match.
        /// </summary>
        private int nValidatedAllowed;

        /// <summary>
        /// Each identifier is replaced by its digest, and an unreadable one is replaced by the
        /// digest of "0". For that case: length 1 gives 12345678901234, the loop body does not run,
        /// and adding the length gives "12345678901235".
        /// </summary>
        public LicenseManager()
        {
            nValidatedAllowed = 1;
            HardwareInfo hInfo = new HardwareInfo();
            this.mac = hInfo.GetMacID();
            if (!string.IsNullOrEmpty(this.mac))
            {
                this.mac = GetChecksum(this.mac);
            }
            else
            {
                this.mac = GetChecksum("0");
                ++nValidatedAllowed;
            }

            this.diskId = hInfo.GetDiskID();
            if (!string.IsNullOrEmpty(this.diskId))
            {
                diskId = GetChecksum(this.diskId);
            }
            else
            {
                diskId = GetChecksum("0");
                ++nValidatedAllowed;
            }

            this.processorId = hInfo.GetProcessorID();
            if (!string.IsNullOrEmpty(this.processorId))
            {
                processorId = GetChecksum(this.processorId);
            }
            else
            {
                processorId = GetChecksum("0");
                ++nValidatedAllowed;
            }
        }

        #region Setter
        private void SetProductKey(string productKey)
        {
            string xPath = "/" + _productTitle + "/Licensing/Key";
            SetSettingNodeValue(xPath, productKey);
        }

        private void SetActivationKey(string activationKey)
        {
            string xPath = "/" + _productTitle + "/Licensing/ActivationKey";
            SetSettingNodeValue(xPath, activationKey);
        }

        private void SetActivationInfo(string activationInfo)
        {
            string xPath = "/" + _productTitle + "/Licensing/ActivationInfo";
            SetSettingNodeValue(xPath, activationInfo);
        }
        #endregion

        #region Getter
        /// <summary>
        /// Writes value to the node at xPath and saves the file. When the node is absent, it
        /// creates that one last element under its parent, if the parent exists. Nothing is written
        /// when the settings file is missing, because the document is then null.
        /// </summary>
        private void SetSettingNodeValue(string xPath, string value)
        {
            XmlDocument xmlDoc = GetSettingXmlDocument();
            this.settingsFilePath = GetSettingFilePath();

            if (!string.IsNullOrEmpty(this.settingsFilePath) && xmlDoc != null)
            {
                XmlNode parentNode = xmlDoc.DocumentElement.SelectSingleNode(xPath);
                if (parentNode != null)
                {
                    parentNode.InnerText = value;
                    xmlDoc.Save(this.settingsFilePath);
                }
                else
                {
                    // Create new node
                    string[] subPath = xPath.Split(new char[] { '/' });
                    if (subPath != null && subPath.Length > 0)
                    {
                        // For "/PAWServer/Licensing/Key" the last segment is "Key", and removing
                        // it together with its leading slash leaves "/PAWServer/Licensing" as the
                        // parent path; only a single missing level is ever created.
                        string subPathXpath = subPath[subPath.Length - 1];
                        string _xPath = xPath.Remove(xPath.Length - subPathXpath.Length - 1);

                        XmlNode node = xmlDoc.DocumentElement.SelectSingleNode(_xPath);
                        if (node != null)
                        {
                            XmlElement childEle = xmlDoc.CreateElement(subPathXpath);
                            childEle.InnerText = value;
                            node.AppendChild(childEle);
                            xmlDoc.Save(this.settingsFilePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes and caches the settings path once; SetSettingNodeValue and
        /// GetSettingXmlDocument both depend on this cached field.
        /// </summary>
        private string GetSettingFilePath()
        {
            if (string.IsNullOrEmpty(this.settingsFilePath))
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!folder.EndsWith(@"\"))
                {
                    folder += @"\";
                }
                folder += @"GarsaNex\PAW Server\";
                this.settingsFilePath = folder + "Settings.xml";
            }
            return this.settingsFilePath;
        }

        /// <summary>
        /// Bin file sits in the same folder as the settings file; WriteDate overwrites it and
        /// ReadDate parses it.
        /// </summary>
        private string GetBinFilePath()
        {
            if (string.IsNullOrEmpty(binFilePath))
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!folder.EndsWith(@"\"))
                {
                    folder += @"\";
                }
                this.binFilePath = folder + @"GarsaNex\PAW Server\NC" + _productTitle + ".bin";
            }
            return this.binFilePath;
        }

        /// <summary>
        /// Loads lazily and retries on later calls while the file is absent, so a settings file
        /// created later is picked up.
        /// </summary>
        private XmlDocument GetSettingXmlDocument()
        {
            if (this.settingFile == null)
            {
                if (string.IsNullOrEmpty(this.settingsFilePath))
                {
                    this.settingsFilePath = GetSettingFilePath();
                }

                if (File.Exists(this.settingsFilePath))
                {
                    this.settingFile = new XmlDocument();
                    this.settingFile.Load(this.settingsFilePath);
                }
            }
            return this.settingFile;
        }

        private bool GetProductKey(out string value)
        {
            string xPath = "/" + _productTitle + "/Licensing/Key";
            bool success = GetSettingKey(xPath, out value) && !string.IsNullOrEmpty(value);
            return success;
        }

        private bool GetActivationKey(out string value)
        {
            string xPath = "/" + _productTitle + "/Licensing/ActivationKey";
            bool success = GetSettingKey(xPath, out value) && !string.IsNullOrEmpty(value);
            return success;
        }

        private bool GetServerPort(out string value)
        {
            string xPath = "/" + _productTitle + "/Licensing/Port";
            bool success = GetSettingKey(xPath, out value) && !string.IsNullOrEmpty(value);
            return success;
        }

        private bool GetActivationInfo(out string value)
        {
            string xPath = "/" + _productTitle + "/Licensing/ActivationInfo";
            bool success = GetSettingKey(xPath, out value) && !string.IsNullOrEmpty(value);
            return success;
        }

        /// <summary>
        /// Succeeds whenever the node exists, even with empty text; the typed getters above
        /// additionally require a non-empty value.
        /// </summary>
        private bool GetSettingKey(string xPath, out string value)
        {
            bool success = false;
            value = string.Empty;
            XmlDocument xmlDoc = GetSettingXmlDocument();
            if (xmlDoc != null)
            {
                XmlNode node = xmlDoc.DocumentElement.SelectSingleNode(xPath);
                if (node != null)
                {
                    value = node.InnerText;
                    success = true;
                }
            }

            return success;
        }
        #endregion

        #region Checker


        /// <summary>
        /// Produces the 14-character identity digest used for hardware ids and for activation info.
        /// It seeds from length times 12345678901234, mixes neighbouring character codes in a loop
        /// that also adds the running total (overflow wraps), adds the length, and then turns the
        /// absolute value into digits.
        /// </summary>
        protected string GetChecksum(string sStr)
        {
            if (sStr == null)
                return "";

            int len = sStr.Length;
            long chk = len * 12345678901234L;

           

            // The loop runs only over interior characters, so strings of length 2 or less skip it
            // and the result depends only on their length.
            for( int i = 1; i < len - 1; ++i )
            {
                chk += (long) (sStr[i-1] * sStr[i+1] + i*sStr[i] + (sStr[i]/ i) * sStr[len - i] * len + chk);
            }
            chk += len;

            string sChk         = Convert.ToString(Math.Abs(chk));
            // Leading zeros are prepended and the first 14 characters kept, so
            // GetChecksum(dtTrial) always appends the same width after the 8 date characters.
            for (int i = 0; i < 14 - sChk.Length; ++i)
                sChk = "0" + sChk;
            sChk = sChk.Substring(0, 14);

            return sChk;
        }

        /// <summary>
        /// Position-weighted sum of character codes, with weights starting at 2, keeping only the
        /// last length digits. For example, "AB" gives 65*2 + 66*3 = 328; a result shorter than
        /// length is returned unpadded, so with length 5 this yields "328".
        /// </summary>
        private string GetChecksum(string data, int length)
        {
            int i;
            long chk = 0;
            for (i = 0; i < data.Length; ++i)
            {
                chk += (long)((int)data[i] * (i + 2));
            }

            string sTmp = Convert.ToString(chk);
            if (sTmp.Length >= length)
            {
                return sTmp.Substring(sTmp.Length - length);
            }

            return sTmp;
        }

        /// <summary>
        /// Key layout: a 5-digit checksum, then the body "procSegment:diskSegment:macSegment". The
        /// body starts with the type prefix and the license fields. On success, isOld, licensetype,
        /// allowClient and remainDay are set as side effects, and error is empty except in the
        /// no-identity case.
        /// </summary>
        private bool ValidateActivationKey(string productkey, string activationKey, out string error)
        {
            if (productkey.Length != KEY_SIZE)
            {
                error = "Invalid product key in ini file. Key must be 10 characters long.";
                return false;
            }

            // The product key length is checked before trimming, but the activation key is trimmed
            // only after its size is checked.
            if (string.IsNullOrEmpty(activationKey) || activationKey.Length < 35)    // 35 is minimum size with type
            {
                error = "Invalid activation key size";
                return false;
            }

            activationKey = activationKey.Trim();
            // The first body character selects the layout: 8 means old, 0 means new.
            string sType = activationKey.Substring(LicenseManager.CHECKSUM_SIZE, 1);
            int _type;

            if (int.TryParse(sType, out _type))
            {
                if (_type == 8)
                {
                    isOld = true;
                }
                else if (_type == 0)
                {
                    isOld = false;
                }
            }

            productkey = productkey.Trim();
            // The stored checksum must equal GetChecksum over the whole body, compared
            // case-insensitively, before any segment is inspected.
            string sChecksum = activationKey.Substring(0, LicenseManager.CHECKSUM_SIZE);
            string sInput = activationKey.Substring(LicenseManager.CHECKSUM_SIZE);
            string sChk = GetChecksum(sInput, LicenseManager.CHECKSUM_SIZE);
            if (sChk.ToLower() != sChecksum.ToLower())
            {
                error = "Invalid checksum for validation key";
                return false;
            }

            // Splits at the first two colons; everything after the second colon, including any
            // further colons, becomes the MAC segment.
            int pos = sInput.IndexOf(":");
            if (pos == -1)
            {
                error = "Invalid validation key format";
                return false;
            }

            string clientProcID = sInput.Substring(0, pos);
            string sean = sInput.Substring(pos + 1);
            pos = sean.IndexOf(":");
            if (pos == -1)
            {
                error = "Invalid validation key format";
                return false;
            }

            string clientMacID = sean.Substring(pos + 1);
            string clientDiskId = sean.Substring(0, pos);
            int nMatches = 0;

            // Returns true only when all three digest fields are empty.
            if (
                    (String.IsNullOrEmpty(this.processorId) && String.IsNullOrEmpty(this.diskId) && String.IsNullOrEmpty(this.mac)) // we don't have any info, but we've got a valid key
                    && (activationKey != null && activationKey.Length > 0) // the activation key is valid as well
               )
            {
                error = "Unable to retrieve any value, passing";
                return true;
            }
            else
            {
                if (ValidateSingleKey(clientProcID, productkey, this.processorId))
                {
                    nMatches++;
                }
                if (ValidateSingleKey(clientDiskId, productkey, this.diskId))
                {
                    nMatches++;
                }
                if (ValidateSingleKey(clientMacID, productkey, this.mac))
                {
                    nMatches++;
                }
            }

            // Each missing identifier raises nValidatedAllowed; with all three read, a single
            // matching segment is enough.
            if (nMatches >= this.nValidatedAllowed)
            {
                error = string.Empty;

                int iLicenseType = -1;
                if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE, 1), out iLicenseType))
                {
                    iLicenseType = -1;
                    error = "Validation Failed!";
                    return false;
                }
               
                // Old layout after the checksum: type(1) licenseType(1) clients(2) days(3). The
                // single license digit is scaled by ten, so 2 becomes 20 and 4 becomes 40,
                // matching the LicenseTypes values.
                if (isOld)//it's older type
                {
                    if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE + 1, 1), out licensetype))
                    {
                        licensetype = -1;
                    }
                    else
                    {
                        licensetype *= 10;
                    }

                    if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE + 2, 2), out allowClient))
                    {
                        allowClient = 0;
                    }

                    if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE + 4, 3), out remainDay))
                    {
                        remainDay = 0;
                    }
                    
                }
                else// new type
                {
                    // New layout after the checksum: type(1) licenseType(2) clients(3) days(3),
                    // which fills the 9-character KEYTYPE_SIZE prefix. Unparsable client or day
                    // fields default to 0.
                    if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE + 1, 2), out licensetype))
                    {
                        licensetype = -1;
                    }

                    if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE + 3, 3), out allowClient))
                    {
                        allowClient = 0;
                    }

                    if (!int.TryParse(activationKey.Substring(LicenseManager.CHECKSUM_SIZE + 6, 3), out remainDay))
                    {
                        remainDay = 0;
                    }

                }
                return true;
            }

            error = "Validation Failed!";
            return false;
        }

        /// <summary>
        /// Rebuilds a segment by taking its own leading type prefix and appending, for each digest
        /// character, the sum of its code and the product key character at the same position;
        /// digest characters beyond the key length contribute their code alone. It matches only if
        /// the rebuilt string equals the segment exactly.
        /// </summary>
        private bool ValidateSingleKey(string sData, string sKey, string sId)
        {
            bool canbeValidate = false;

            if (!string.IsNullOrEmpty(sData) && !string.IsNullOrEmpty(sKey) && !string.IsNullOrEmpty(sId))
            {
                string activationKeysKeyType = sData.Substring(0, isOld ? LicenseManager.OLD_KEYTYPE_SIZE : KEYTYPE_SIZE);
                string sTemp;

                for (int i = 0; i < sId.Length; ++i)
                {
                    if (i < sKey.Length)
                    {
                        // Example: digest "12" with key "AB" gives 49+65 = 114 and 50+66 = 116, so
                        // "114116" follows the prefix.
                        sTemp = Convert.ToString(Convert.ToInt32(sId[i]) + Convert.ToInt32(sKey[i]));
                    }
                    else
                    {
                        sTemp = Convert.ToString(Convert.ToInt32(sId[i]));
                    }

                    activationKeysKeyType += sTemp;
                }

                canbeValidate = (sData.CompareTo(activationKeysKeyType) == 0);
            }
            return canbeValidate;
        }

        /// <summary>
        /// Sends the product key followed by the three digests as the sys parameter. The reply is
        /// kept up to its first carriage return. It succeeds only if that text is digits, or three
        /// digit groups separated by colons.
        /// </summary>
        private bool GetActivationKeyOverInternet(string productkey, out string activationKey, out string error)
        {
            bool success = false;
            error = "Error in Activation Key";

            try
            {
                string sysInfo = productkey.Trim() + this.processorId.Trim() + this.diskId.Trim() + this.mac.Trim();
                Uri uri = new Uri("http://www.activation.example/customers/PAW/MultiIdActivation.aspx?app=" + _itemNumber + "&sys=" + sysInfo + "&Server=1&new=1");
                HttpWebRequest webReaquest = (HttpWebRequest)WebRequest.CreateDefault(uri);
                webReaquest.ReadWriteTimeout = 120000;
                webReaquest.Method = "GET";
                webReaquest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                webReaquest.KeepAlive = true;

                HttpWebResponse webResponse = (HttpWebResponse)webReaquest.GetResponse();

                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    activationKey = sr.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(activationKey))
                    {
                        activationKey = activationKey.Substring(0, activationKey.IndexOf("\r"));
                    }
                    webResponse.Close();
                }

                //Process the results
                if (System.Text.RegularExpressions.Regex.IsMatch(activationKey, "(^\\d+:\\d+:\\d+$)|(^\\d+$)"))
                {
                    error = string.Empty;
                    success = true;
                }
            }
            catch (Exception ex)
            {
                // On any failure the exception text is appended to the default error after a
                // carriage return, and the key is emptied.
                activationKey = string.Empty;
                error += "\r" + ex.Message;
                success = false;
            }

            return success;
        }

        /// <summary>
        /// When byInternet is true the activationKey argument is replaced by the fetched key. After
        /// validation, the expiry date is now plus remainDay, and it is rejected if this product
        /// key or the same activation info is already recorded. Otherwise both the settings file
        /// and the bin file are updated.
        /// </summary>
        public bool CheckNewLicense(string productkey, string activationKey, out string error, bool byInternet)
        {
            bool success = false;
            error = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(productkey) || productkey.Length < LicenseManager.KEY_SIZE)
                {
                    error = "Invalid product key";
                    success = false;
                }
                else
                {
                    if (byInternet)
                    {
                        success = GetActivationKeyOverInternet(productkey, out activationKey, out error);
                        if (!success)
                        {
                            // activationKey here is either the rejected server text or empty after
                            // an exception, and is cleared so validation is skipped.
                            error += ": " + activationKey;
                            activationKey = string.Empty;
                        }
                    }

                    if (!string.IsNullOrEmpty(activationKey))
                    {
                        success = ValidateActivationKey(productkey, activationKey, out error);
                        if (success)
                        {
                            string info;
                            // Activation info is the expiry date as 8 MMddyyyy characters followed
                            // by its 14-character digest, 22 characters in all;
                            // checkLicenseExpiryDays verifies and parses this exact shape.
                            DateTime dtNow = DateTime.Now;
                            dtNow = dtNow.AddDays(remainDay);
                            string dtTrial = dtNow.ToString("MMddyyyy");

                            info = string.Format("{0}{1}", dtTrial, GetChecksum(dtTrial));

                            int nPos = -1;
                            string oldProductKey = string.Empty;
                            string oldActivationInfo = string.Empty;
                            string existingData = ReadDate();

                            if (!string.IsNullOrEmpty(existingData))
                            {
                                nPos = existingData.IndexOf(";");
                                // Bin data is "<activation info>;<product key>|<days>"; the
                                // KEY_SIZE characters after the ';' are the stored product key.
                                oldProductKey = existingData.Substring(nPos + 1, LicenseManager.KEY_SIZE);
                                oldActivationInfo = existingData.Substring(0, nPos);
                            }

                            string reg_info = string.Empty;
                            this.GetActivationInfo(out reg_info);
                            // Any match with the previous product key or with the previous
                            // activation info, from either the bin file or the settings file,
                            // refuses the activation.
                            if (oldProductKey.CompareTo(productkey) == 0 || oldActivationInfo.CompareTo(info) == 0 || reg_info.CompareTo(info) == 0)
                            {
                                // Client trying to use same key again
                                error = "CommonLook Office Server License expired. Please renew your license.";
                                success = false;
                            }
                            else
                            {
                                // The settings writes depend on the settings file already
                                // existing, while WriteDate creates or overwrites the bin file
                                // regardless.
                                SetProductKey(productkey);
                                SetActivationKey(activationKey);

                                SetActivationInfo(info);
                                WriteDate(info, productkey, remainDay);

                                success = true;
                            }
                        }
                    }
                    else
                    {
                        success = false;
                        error = "Invalid product key OR activation key";
                    }
                }
            }
            catch (Exception ex)
            {
                error += ex.Message;
                success = false;
            }
            return success;
        }

        public bool IsActivated(out string error)
        {
            string key = string.Empty;
            string productkey = string.Empty;
            bool success = false;
            error = string.Empty;

            try
            {
                if (!GetProductKey(out productkey))
                {
                    error = "Invalid product key in ini file";
                    success = false;
                }
                else if (!GetActivationKey(out key))
                {
                    error = "The activation key is not valid";
                    success = false;
                }
                else if (!ValidateActivationKey(productkey, key, out error))
                {
                    success = false;
                }
                else
                {
                    // Must run after a successful validation; a day count of zero or less counts
                    // as expired.
                    remainDay = checkLicenseExpiryDays();
                    if (remainDay <= 0)
                    {
                        error = "CommonLook Office Server License expired. Please renew your license.";
                        success = false;
                    }
                    else
                    {
                        error = string.Empty;
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                error += ex.Message;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns -1 when no bin data exists, when the stored day count is not positive, when the
        /// activation info fails its digest check, or when the expiry date has passed. Otherwise it
        /// returns the days until expiry, or 0 if that exceeds the stored count. Whenever the
        /// stored count is positive, the result is written back, so once it reaches 0 or -1 every
        /// later call returns -1.
        /// </summary>
        private int checkLicenseExpiryDays()
        {
            int remainDays = -1;
            string activationInfo = string.Empty;
            this.GetActivationInfo(out activationInfo);


            string existingData = ReadDate();
            if (!string.IsNullOrEmpty(existingData))
            {
                int nPos = existingData.IndexOf(";");
                string trialData = existingData.Substring(0, nPos);
                string oldProductKey = existingData.Substring(nPos + 1, LicenseManager.KEY_SIZE);
                nPos = existingData.IndexOf("|");
                // int.Parse throws on a malformed day count, and that exception reaches
                // IsActivated's catch.
                int validDays = int.Parse(existingData.Substring(nPos + 1));
                if (validDays > 0)
                {
                    try
                    {
                        if (activationInfo.Length > 8)
                        {
                            string sDtTrial = activationInfo.Substring(0, 8);
                            string sChkTrial = GetChecksum(sDtTrial);
                            string sDtChk = activationInfo.Substring(8);

                            if (sChkTrial.CompareTo(sDtChk) == 0)
                            {
                                // Activation info is MMddyyyy: the month is at 0-1, the day at 2-3
                                // and the year at 4-7.
                                int nDay = int.Parse(activationInfo.Substring(2, 2));
                                int nMonth = int.Parse(activationInfo.Substring(0, 2));
                                int nYear = int.Parse(activationInfo.Substring(4, 4));

                                DateTime dtTrial = new DateTime(nYear, nMonth, nDay, 0, 0, 0);
                                DateTime dtServ = DateTime.Now;
                                if (dtServ.Date <= dtTrial.Date)
                                {
                                    // Example: expiry 10 days ahead with 30 stored gives 10, and
                                    // 10 is written back. A computed 40 with only 10 stored yields
                                    // 0.
                                    remainDays = Math.Abs((dtServ.Date - dtTrial.Date).Days);
                                    remainDays = remainDays <= validDays ? remainDays : 0;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        remainDays = -1;
                        throw ex;
                    }
                    finally
                    {
                        // Runs even when parsing throws, rewriting the bin file with the new count
                        // (-1 on error) and a fresh timestamp.
                        WriteDate(trialData, oldProductKey, remainDays);
                    }
                }
            }

            return remainDays;
        }

        /// <summary>
        /// File content is Encrypt(trialData) "," Encrypt(current time as yyyyMMddhhmmss) ";" sk
        /// "|" days. FileMode.Create replaces any previous content, and EncryptValue requires
        /// trialData to consist only of digits.
        /// </summary>
        private bool WriteDate(string trialData, string sk, int days)
        {
            bool success = false;
            string fpath = GetBinFilePath();

            try
            {
                FileInfo fInfo = new FileInfo(fpath);
                using (FileStream fStrm = fInfo.Open(FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fStrm))
                    {
                        //write trial begin date

                        trialData = EncryptValue(trialData);
                        trialData += ",";
                        sw.Write(trialData);

                        // write trial valid days

                        trialData = DateTime.Now.ToString("yyyyMMddhhmmss");
                        trialData = EncryptValue(trialData);

                        trialData = string.Format("{0};{1}|{2}", trialData, sk, days);

                        sw.Write(trialData);
                        success = true;

                        sw.Close();
                        fStrm.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                throw ex;
            }
            return success;
        }

        /// <summary>
        /// Returns "&lt;decrypted first field&gt;&lt;from ';' to the end&gt;". The encrypted
        /// timestamp between ',' and ';' is dropped, so callers see "&lt;activation
        /// info&gt;;&lt;product key&gt;|&lt;days&gt;". It returns an empty string when the file is
        /// missing or lacks ';' or ','.
        /// </summary>
        private string ReadDate()
        {
            string fPath = GetBinFilePath();
            string returnVal = string.Empty;
            string date = string.Empty;
            string key = string.Empty;
            try
            {
                if (File.Exists(fPath))
                {
                    FileInfo fileInfo = new FileInfo(fPath);
                    using (StreamReader sr = fileInfo.OpenText())
                    {
                        string readValues;
                        while ((readValues = sr.ReadLine()) != null)
                        {
                            returnVal += readValues;
                        }

                        sr.Close();
                    }

                    int nPos = returnVal.IndexOf(";");
                    if (nPos != -1)
                    {
                        key = returnVal.Substring(nPos);
                        nPos = returnVal.IndexOf(",");
                        if (nPos != -1)
                        {
                            returnVal = returnVal.Substring(0, nPos);
                            returnVal = DecryptValue(returnVal);
                            date = returnVal + key;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                date = string.Empty;
                throw ex;
            }
            return date;
        }

        /// <summary>
        /// Inverse of EncryptValue for letter output: subtracts 65, then the position-based offset,
        /// and writes each result as decimal text. For example, "CE" gives 2-1 = 1 and 4-2 = 2, so
        /// "12".
        /// </summary>
        private string DecryptValue(string sEncVal)
        {
            string sDecVal = "";
            int iNumber;
            int iLength = sEncVal.Length;
            int iSubstrStartPos = 1;
            int iNum = 1;
            for (int i = 0; i < iLength; i++)
            {
                iNumber = (int)sEncVal[i];
                iNumber -= 65;
                iSubstrStartPos = i + 1;
                iNum = iLength - iSubstrStartPos;
                if (i % 2 != 0)
                {
                    iNumber -= iSubstrStartPos;
                }
                else
                {
                    iNumber -= iNum;
                }
                sDecVal = sDecVal + Convert.ToString(iNumber);
            }
            return sDecVal;
        }

        /// <summary>
        /// Encodes a digit string one character at a time. A digit at an even index i gets length -
        /// i - 1 added, and one at an odd index gets i + 1 added; the result is then written as the
        /// letter at code result + 65. For example, "12" becomes 1+1 = 2 ('C') and 2+2 = 4 ('E'),
        /// giving "CE". A zero result is written as the character '0'.
        /// </summary>
        private string EncryptValue(string sValue)
        {
            string sEncVal = "";
            int iNumber;
            int iLength = sValue.Length;
            int iSubstrStartPos = 1;
            int iNum = 1;
            for (int i = 0; i < iLength; i++)
            {
                iNumber = Convert.ToInt32(sValue.Substring(i, 1));
                iSubstrStartPos = i + 1;
                iNum = iLength - iSubstrStartPos;
                if (i % 2 != 0)
                {
                    iNumber += iSubstrStartPos;
                }
                else
                {
                    iNumber += iNum;
                }
                if (iNumber > 0)
                {
                    sEncVal = sEncVal + (char)(iNumber + 65);
                }
                else
                {
                    sEncVal = sEncVal + "0";
                }
            }
            return sEncVal;
        }
        #endregion
    }
}
