/*
 * Builds localized message text from a string resource table embedded in this assembly. The
 * constructor fixes the lookup culture and the resource source. Both GetString overloads read a
 * named entry in that culture, and the overload with arguments then fills in the entry's
 * placeholders. Each exception-message method passes a fixed entry name and packs its parameters
 * into an array in a set order, so the numbered placeholders in the resource text must follow that
 * order.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;

namespace ObteZo.Framework 
{
	//We use a class instead of an enum to support dymamic looking up resources not defined at compile time
	//Using a stringly type resource name is to be discouraged!
	public sealed class StringManager : Singleton<StringManager>
	{
        #region Constructors

        /// <summary>
        /// The culture is captured once here, so later changes to the thread's UI culture affect
        /// lookups only if ResourceCulture is set again.
        /// </summary>
        public StringManager()
        {
            this.ResourceCulture = System.Globalization.CultureInfo.CurrentUICulture;
            this.ResourceManager = new System.Resources.ResourceManager("ObteZo.Framework.Resources.Strings", typeof(StringManager).Assembly);
        }

        #endregion

        /// <summary>
        /// Culture passed to every lookup; setting it switches the language of all later messages.
        /// </summary>
        public System.Globalization.CultureInfo ResourceCulture
        {
            get;
            set;
        }

        public System.Resources.ResourceManager ResourceManager
        {
            get;
            set;
        }

		public string GetString(string xiStringName)
		{
            Assert.NonEmptyString(xiStringName, "GetString");

            string rv;

            // ResourceManager.GetString returns null when no entry has this name, so callers can
            // get null rather than an exception.
            rv = this.ResourceManager.GetString(xiStringName, this.ResourceCulture);
        
			return rv;
		}

        //Allows the result to be formatted - arguments given as an array
        public string GetString(string xiStringName, object[] xiArgs)
        {
            Assert.NonEmptyString(xiStringName, "GetString");

            string rv;

            rv = this.ResourceManager.GetString(xiStringName, this.ResourceCulture);

            // A missing or empty entry is returned without formatting; a template whose
            // placeholder index reaches past the argument count makes string.Format throw
            // FormatException.
            if (string.IsNullOrEmpty(rv) == false)
            {
                rv = string.Format(rv, xiArgs);
            }

            return rv;
        }

        public string NullReferenceException(string xiArgName, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            // The argument order fixes the placeholder numbers: {0} is the argument name, {1} the
            // file name and {2} the line number.
            rv = GetString("NullReferenceException", new object[] { xiArgName, xiFilename, xiLineNumber });

            return rv;
        }

        public string EmptyStringException(string xiArgName, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("EmptyStringException", new object[] { xiArgName, xiFilename, xiLineNumber });

            return rv;
        }

        public string ExpectedTypeException(string xiArgName, string xiArg, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("ExpectedTypeException", new object[] { xiArgName, xiArg, xiFilename, xiLineNumber });

            return rv;
        }

        public string EnumItemOutOfRangeException(string xiArg, string xiArgName, string xiEnumType,string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("EnumItemOutOfRangeException", new object[] { xiArg, xiArgName, xiEnumType, xiFilename, xiLineNumber});

            return rv;
        }

        public string NotImpelementedException(string xiArgName, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("NotImpelementedException", new object[] { xiArgName, xiFilename, xiLineNumber });

            return rv;
        }

        public string OutOfRangeException(Int32 xiValue, Int32 xiStart, Int32 xiEnd, string xiArgName, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            // For example, OutOfRangeException(12, 0, 10, "index", "a.cs", 40) fills {0} with 12,
            // {1} and {2} with the bounds 0 and 10, and {3} with "index".
            rv = GetString("OutOfRangeException", new object[] { xiValue, xiStart, xiEnd, xiArgName, xiFilename, xiLineNumber });

            return rv;
        }

        public string ConditionException(string xiArgName, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("ConditionException", new object[] { xiArgName, xiFilename, xiLineNumber });

            return rv;
        }

        public string InvalidUnicodeSequence(string xiUnicodeEscape, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("InvalidUnicodeSequence", new object[] { xiUnicodeEscape, xiFilename, xiLineNumber });

            return rv;
        }

        public string NonDisposedException(string xiUnicodeEscape, string xiFilename, Int32 xiLineNumber)
        {
            string rv;

            rv = GetString("NonDisposedException", new object[] { xiUnicodeEscape, xiFilename, xiLineNumber });

            return rv;
        }
    }
}
