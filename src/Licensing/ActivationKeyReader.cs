using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;
using System.Net;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.License;

namespace Licensing
{
	/// <summary>
	/// Reads activation key file data.
	/// </summary>
	internal class ActivationKeyReader
	{
		private Logger logger;

		private bool trial = true;
		private LinkBoxUserLevel userLevel;
		private DateTime expiry;
		private string licence;
		private string _machineId;
		private Edition edition;
		private LicenseType licenseType;

		private string ownerDetails;
		private byte[] machineId;
		private bool matchingMachineId = false;
		private bool decrypted = false;
		private Hardware.KeyMaterial ek;
		private bool valid = false;
		private string _status;

		#region public methods

		/// <summary>
		/// Construct an ActivationKeyReader object for the current machine
		/// </summary>
		internal ActivationKeyReader(string name, string licenceText) : this(name, licenceText, null)
		{
		}

		/// <summary>
		/// Construct an ActivationKeyReader object
		/// </summary>
		internal ActivationKeyReader(string name, string licenceText, string machineId)
		{
			logger = Logger.GetLogger("ActivationKeyReader");
			trial = true; // assume trial
			if (name == null || licenceText == null)
			{
				throw new System.ArgumentNullException();
			}
			this.licence = licenceText.Replace("\r", "").Replace("\n", "").Replace(" ", "");
			this._machineId = machineId;
			ek = new Hardware.KeyMaterial(name);
			try
			{
				decrypted = this.decryptActivationKeyFile();
				if (decrypted)
				{
					valid = this.validateMachineId();
				}
				LogLicenseDetails();
			}
			catch (Exception)
			{
				_status = "Failed to read activation key";
			}
		}

		/// <summary>
		/// Decrypts the activation key and reads its fields
		/// </summary>
		private bool decryptActivationKeyFile()
		{
			byte[] keyData_base64 = Encoding2.TextCodec.T430nStK0T(this.licence);
			Crypto.Cipher decrypter = new Crypto.Cipher(ek.DeOOiIXAra(), ek.KeYOpO5hFr());

			byte[] raw_license_data = decrypter.X3pOfeW1ZB(keyData_base64);

			byte[] edtString = System.Text.ASCIIEncoding.ASCII.GetBytes("EDT");
			byte[] test_bytes = new byte[edtString.Length];
			int pos = 0;
			Array.Copy(raw_license_data, pos, test_bytes, 0, edtString.Length);
			pos += edtString.Length;
			if (!Verification.ByteVerifier.V7uCYyKtA(test_bytes, edtString))
			{
				_status = "Failed to decrypt activation key";
				return false;
			}

			byte[] licenseLineLength = new byte[2];
			Array.Copy(raw_license_data, pos, licenseLineLength, 0, licenseLineLength.Length);
			pos += licenseLineLength.Length;
			int licenseLength = Int32.Parse(System.Text.ASCIIEncoding.ASCII.GetString(licenseLineLength));
							
			byte[] licenseDetails = new byte[licenseLength];
			Array.Copy(raw_license_data, pos, licenseDetails, 0, licenseLength);
			ownerDetails = System.Text.ASCIIEncoding.ASCII.GetString(licenseDetails);
			pos += licenseLength;
							
			machineId = new byte[16];
			Array.Copy(raw_license_data, pos, machineId, 0, 16);
			
			pos += 16;
			byte[] editionArray = new byte[2];
			Array.Copy(raw_license_data, pos, editionArray, 0, 2);
			edition = (Edition) Int32.Parse(System.Text.ASCIIEncoding.ASCII.GetString(editionArray));
			pos += 2;
			byte[] expiryDateStamp = new byte[8];
			Array.Copy(raw_license_data, pos, expiryDateStamp, 0, 8);

			expiry = DateTime.ParseExact(System.Text.ASCIIEncoding.ASCII.GetString(expiryDateStamp), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None);

			pos += 8;

			byte x = raw_license_data[pos];


			trial = ((x & 0x1) != 0);
			userLevel = (LinkBoxUserLevel)((byte)(x << 4) >> 5);
			licenseType = (LicenseType)((byte)(x >> 4));

			return true;
		}


		/// <summary>
		/// validate machine Id
		/// </summary>
		/// <remarks>Corporate keys are not bound to a machine; all other keys must match
		/// the machine identifier and must not have expired.
		/// </remarks>
		private bool validateMachineId()
		{
			if (licenseType == LicenseType.Corporate)
			{
				matchingMachineId = true;
				logger.Debug("Corporate AK");
				return true;
			}

			MD5 md5 = MD5.Create();
			if (_machineId == null)
			{
				_machineId= getActivatedMachineId();
			}

			logger.Debug("MachineID="+_machineId);
			if (_machineId == null)
			{
				_status = "Failed to obtain machine identifier";
				logger.Warn(_status);
				return false;
			}
			byte[] produced = md5.ComputeHash(System.Text.ASCIIEncoding.ASCII.GetBytes(_machineId));
			if (machineId == null || machineId.Length != produced.Length)
			{
				_status = "Mismatch in machine identifier";
				logger.Warn("Mismatch in machine ids. MachineID="+_machineId+",MachineID hash="+Convert.ToBase64String(produced)
				+",ActivationKey hash="+machineId != null ? Convert.ToBase64String(machineId) : "null");
				return false;
			}
			for (int i = 0; i < machineId.Length; i++)
			{
				if (machineId[i] != produced[i])
				{
					_status = "Mismatch in machine identifier";
					logger.Warn("Mismatch in machine ids. MachineID={0}, MachineID hash={1}, ActivationKey hash={2}", null, _machineId, Convert.ToBase64String(produced),
						(machineId != null ? Convert.ToBase64String(machineId) : "null") );
					return false;
				}
			}
			matchingMachineId = true;
			logger.Debug("Matching machine id");
			
			//Also, check the expiry

			if (expiry.CompareTo(DateTime.Now)<=0)
			{
				_status = "License has expired";
				logger.Warn(_status);
				return false;
			}
			else if (trial)
			{
				if ((expiry - DateTime.Now).Days > 60)
				{
					_status = "Invalid trial license expiry date";
					logger.Warn(_status);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Obtains the identifier of the machine this key is checked against, depending on the license type
		/// </summary>
		///	<returns>the machine identifier, or null if none applies</returns>
		private string getActivatedMachineId()
		{
			switch (licenseType) {
				case LicenseType.Default:
				return Platform.HostInfo.AL4O8XcQfS();
				case LicenseType.AmazonEC2_IPV4:
				return getEC2PublicIp();
			}
			//nothing found...
			return null;
		}
		
		/// <summary>
		/// Get AWS EC2 public IP
		/// </summary>
		/// <returns>the public IP, or null if it could not be read</returns>
		private string getEC2PublicIp() {
			string metadataUrl = "http://169.254.169.254/latest/meta-data/public-ipv4";
			try 
			{
				using(StreamReader sr = new StreamReader(WebRequest.Create(metadataUrl).GetResponse().GetResponseStream())) {
					return sr.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to read {0}: {1}", ex, metadataUrl, ex.Message);
			}
			return null;
		}

		internal void LogLicenseDetails() {
			if (decrypted)
			{
			if (logger.DebugEnabled)
			{
				
				string dateString = expiry.ToString("d", new CultureInfo("pt-BR"));
				logger.Debug("License found: type={0}, edition={1}, trial={2}, MaxLinkBoxUsers={3}, owner={4}, expiry={5}, machine-ID={6}, matchingID={7}"
					, licenseType, edition, trial, GetMaxLinkBoxUsers(), ownerDetails, dateString, _machineId, matchingMachineId);
					}
			}
			else
			{
				logger.Debug("Decryption failed");
			}
		}

		/// <summary>
		/// @return licensed Machine ID 
		/// </summary>
		internal String GetMachineId()
		{
			return _machineId;
		}


		internal bool IsMachineMatched()
		{
			return matchingMachineId;
		}

		internal bool IsDecoded()
		{
			return decrypted;
		}

		internal bool IsLicenseValid()
		{
			return valid;
		}

		internal string GetErrorMessage()
		{
			return _status;
		}

		/// <summary>
		/// @return owner details
		/// </summary>
		internal String GetOwner()
		{
			return ownerDetails;
		}
		
		/// <summary>
		/// @return The license expiry date (according to key) 
		/// </summary>
		internal DateTime GetExpiryDate()
		{
			return expiry;
		}

		/// <summary>
		/// @return The activation key text
		/// </summary>
		internal string GetLicenceText()
		{
			return licence;
		}

		/// <summary>
		/// @return true if this license is a trial license, false otherwise 
		/// </summary>
		internal bool IsTrial()
		{
			return trial;
		}
		

		/// <summary>
		/// @return the maximum number of users
		/// </summary>
		internal int GetMaxLinkBoxUsers()
		{
			if (edition <= Edition.Express)
				return 0;
			
			if (edition == Edition.Professional || trial)
				return 50;
			
			return 10000;
		}
		
		/// <summary>
		/// 
		/// @return	LICENSE_TYPE
		/// </summary>
		internal LicenseType GetLicenseType()
		{
			return licenseType;
		}

		/// <summary>
		/// @return	Code for the license LinkBox(c) Edition
		/// </summary>
		public Edition GetEdition()
		{
			return edition;
		}

		#endregion
	}
}
