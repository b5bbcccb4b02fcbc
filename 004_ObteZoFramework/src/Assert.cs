/*
 * Argument and state checks that throw on failure and return quietly on success. Each check gets
 * its message text from the StringManager singleton and passes it the file name and line of the
 * frame one level above the throwing method. Several checks first validate their own parameters
 * through NonNullReference or NonEmptyString. Because the frame is taken one level up from the
 * method that throws, a failure raised inside such a nested check points at the Assert method
 * rather than at the outer caller.
 */
using System;
using System.Diagnostics;

namespace ObteZo.Framework
{
    /// <summary>
    /// Argument and state checks that raise descriptive exceptions.
    /// </summary>
    public sealed class Assert
    {
        /// <summary>
        /// The name is tested before the value, so a null name throws even when the value itself is
        /// non-null.
        /// </summary>
        static public void NonNullReference( object xiArg, string xiArgName )
        {
            if(xiArgName == null)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentNullException(Singleton<StringManager>.Instance.NullReferenceException("xiArgName", lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }

            if(xiArg == null)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentNullException(Singleton<StringManager>.Instance.NullReferenceException( xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }

        static public void NonEmptyString( string xiArg, string xiArgName ) 
        {
            NonNullReference( xiArg, xiArgName );
            NonNullReference( xiArgName, "xiArgName" );

            if(string.IsNullOrEmpty(xiArg) == true)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentException(Singleton<StringManager>.Instance.EmptyStringException(xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }

        static public void ExpectedType( object xiArg, string xiArgName, Type xiType )
        {
            NonNullReference( xiArg, xiArgName );
            NonEmptyString( xiArgName, "xiArgName" );

            NonNullReference( xiType, "xiType" );

            // Accepts the exact type, any subclass, and any implementation when xiType is an
            // interface; for example a string argument passes for typeof(object).
            if(xiType.IsAssignableFrom(xiArg.GetType()) == false)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentException(Singleton<StringManager>.Instance.ExpectedTypeException(xiArgName, xiType.FullName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }

        static public void CheckEnumItemRange( object xiArg, string xiArgName, Type xiEnumType ) 
        {
            NonNullReference( xiArg, xiArgName );
            NonEmptyString( xiArgName, "xiArgName" );
            NonNullReference( xiEnumType, "xiEnumType" );

            // Only named members count: for an enum with values 1 and 2, a boxed 3 fails even if
            // it is a valid flag combination. A value that is not of the enum type, its underlying
            // integral type or a string makes Enum.IsDefined throw instead.
            if(Enum.IsDefined(xiEnumType, xiArg) == false)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentOutOfRangeException(Singleton<StringManager>.Instance.EnumItemOutOfRangeException(xiArg.ToString(), xiArgName, xiEnumType.FullName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }

        /// <summary>
        /// Always throws; no path returns normally.
        /// </summary>
        static public void NotImplemented( string xiArgName )
        {
            StackFrame lStackFrame = new StackFrame(1, true);

            throw new NotImplementedException(Singleton<StringManager>.Instance.NotImpelementedException(xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
        }

        static public void NotOutOfRange(int xiValue, int xiStart, int xiEnd, string xiArgName)
        {
            // Both bounds are inclusive: with 0 and 5, the value 5 passes and 6 throws. If xiStart
            // is greater than xiEnd, every value throws.
            if(xiValue < xiStart || xiValue > xiEnd)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentOutOfRangeException(Singleton<StringManager>.Instance.OutOfRangeException(xiValue, xiStart, xiEnd, xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }

        static public void Condition(bool xiArg, string xiArgName) 
        {
            if(xiArg == false)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ArgumentException(Singleton<StringManager>.Instance.ConditionException(xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }

        /// <summary>
        /// Unconditional form of Condition, giving the same exception type and message.
        /// </summary>
        static public void RaiseError(string xiArgName)
        {
            StackFrame lStackFrame = new StackFrame(1, true);

            throw new ArgumentException(Singleton<StringManager>.Instance.ConditionException(xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
        }

        static public void NonDisposed(bool xiArg, string xiArgName)
        {
            // The flag means still usable: pass true while the object is alive, and false raises
            // ObjectDisposedException.
            if (xiArg == false)
            {
                StackFrame lStackFrame = new StackFrame(1, true);

                throw new ObjectDisposedException(Singleton<StringManager>.Instance.NonDisposedException(xiArgName, lStackFrame.GetFileName(), lStackFrame.GetFileLineNumber()));
            }
        }
    }
}
