/*
 * Plain data holder for one user account, with a public field for each user attribute and no
 * behavior of its own.
 */
using System;
namespace ElvaLor.PACS.Tools.UserSync
{
	class User
	{
		/// <summary>
		/// All fields are public and mutable, so callers fill and read them directly, with no
		/// validation.
		/// </summary>
		public int mUserID;
		public string mUserName;
		public string mLogin;
		public string mPassword;
		public int mPasswordLifeTime;
		public DateTime mPasswordExpiry;
		public int mAccount;
		public int mLifeTime;
		public int mRights;
		public int mWrongInputCounter;
		public string mDescription;
		public int mLevelNo;
		public int mReservedViewer;
		public int mReservedBasic;
		public int mReservedExpert;
		public int mReserved3D;
		public int mAutoLogoffTime;
		public int mADUserType;
		public string mADUserTemplateLogin;
		public string mTitle;
		public string mInstitute;
		public string mStreet1;
		public string mStreet2;
		public string mZip;
		public string mTown;
		public string mCountry;
		public string mPhone;
		public string mFax;
		public string mEmail;
		public string mSignature;
		public string mSignatureFunction;
		/// <summary>
		/// Groups and hosts are each held as a single string rather than as a collection.
		/// </summary>
		public string mGroups;
		public string mHosts;
	}
}
