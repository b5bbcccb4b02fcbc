/*
 * Reports whether the current Windows user holds the built-in Administrators role.
 */
#region Using Statements

using System.Security.Principal;

#endregion

namespace ObteZo.Framework.Security
{
	public static class Tools
	{
		public static bool IsUserAdministrator()
		{
			bool result = false;

			// Any exception while reading the identity or role leaves the result false.
			try
			{
				//get the currently logged in user.
				using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
				{
					WindowsPrincipal principal = new WindowsPrincipal(identity);
					result = principal.IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
			catch
			{}

			return result;
		}
	}
}
