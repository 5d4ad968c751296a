using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using Common.Interfaces.Core.Common;

namespace Cores.Core.Common
{
	/// <summary>
	/// This will allow or deny flags from Cores.Core class based on approval or denial.
	/// </summary>
	/// <remarks>
	/// The purpose of this class is to isolate elements such as Ribbon Tabs from displaying based on the configuration options of the loading process.
	/// We usually want to display only things that make sense for the application.
	/// But some applications feedback or need more features from the core.
	/// Therefore, we need isolation of these request and which application wants what.
	/// </remarks>
	public class FeatureControl : IFeatureControl
	{
		private List<Object> m_allow;
		public void Allow(Object f)
		{
			if(m_allow == null)
				m_allow = new List<Object>();
			if(!m_allow.Contains(f))
				m_allow.Add(f);
		}
		private List<Object> m_deny;
		public void Deny(Object f)
		{
			if(m_deny == null)
				m_deny = new List<Object>();
			if(!m_deny.Contains(f))
				m_deny.Add(f);
		}
		/// <summary>
		/// Returns false if the feature has been Denied, otherwise returns true if the feature has been Allowed.
		/// </summary>
		public bool IsAllowed(Object f)
		{
			if(IsDenied(f))
				return false;
			//feature is only allowed, if it hasn't been denied and it has been lsited to be allowed
			return m_allow?.Contains(f) ?? false;
		}
		/// <summary>
		/// Returns true if the feature has been denied
		/// </summary>
		public bool IsDenied(Object f)
		{
			return m_deny?.Contains(f) ?? false;
		}
	}
}
