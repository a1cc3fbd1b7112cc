/*
 * Keeps reusable native FPE handles for one FPE object, in one stack for protect handles and one
 * for access handles, since the native create call takes a mode flag. Callers acquire a handle
 * before a native call and release it in a finally block. Acquiring pops a pooled handle or, if
 * none is free, creates one from the builder's library context, identity, format and credentials.
 * All stack and counter changes happen under a lock on the pool itself.
 */
using System;
using System.Collections.Generic;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    class FPEPool
    {
        Stack<IntPtr> ProtectStack = new Stack<IntPtr>();
        Stack<IntPtr> AccessStack = new Stack<IntPtr>();
        /// <summary>
        /// Caps how many native handles of each kind this pool creates; it is checked only when the
        /// matching stack is empty.
        /// </summary>
        readonly int HardInstanceLimit = 1000;
        /// <summary>
        /// Counts handles created, not handles in use: popping and pushing leave it unchanged, and
        /// nothing here lowers it.
        /// </summary>
        int TotalProtectInstances;
        int TotalAccessInstances;

        /// <summary>
        /// Uses FPEBuilder given to it to create new native FPE objects.
        /// </summary>
        /// <param name="FPEBuilder"></param>
        /// <param name="protect"></param>
        /// <returns></returns>
        /// <exception cref="VeException">Thrown if failed to create native FPE objects.</exception>
        private IntPtr CreateFPENative(FPE.Builder FPEBuilder, bool protect)
        {
            IntPtr FPEObject = IntPtr.Zero;
            String errmsg = null;

            int res = SimpleAPINative.CreateFPE(FPEBuilder.LibContext.GetNativeLibraryContext(), out FPEObject,
                protect ? 1 : 0,
                FPEBuilder.Identity, FPEBuilder.Format, FPEBuilder.SharedSecret,
                FPEBuilder.Username, FPEBuilder.Password, out errmsg);
            if (res != FPEErrorCode.FPE_OK)
            {
                throw new VeException(null, res, errmsg);
            }
            return FPEObject;
        }

        internal IntPtr AcquireProtect(FPE.Builder FPEBuilder)
        {
            IntPtr ret = IntPtr.Zero;
            lock (this)
            {
                if (ProtectStack.Count == 0)
                {
                    // For example, once 1000 protect handles have been created, a call that finds
                    // the stack empty throws.
                    if (TotalProtectInstances >= HardInstanceLimit)
                    {
                        throw new VeException(String.Format(ErrorStrings.FPEProtectInstancesExceedsLimit, HardInstanceLimit.ToString()));
                    }
                    else
                    {
                        // Creation runs while the lock is held, so concurrent callers wait on the
                        // native call; if it throws, the count is not raised.
                        ret = CreateFPENative(FPEBuilder, true);
                        TotalProtectInstances++;
                    }
                }
                else
                {
                    ret = ProtectStack.Pop();
                }
            }
            return ret;
        }

        internal IntPtr AcquireAccess(FPE.Builder FPEBuilder)
        {
            IntPtr ret = IntPtr.Zero;
            lock (this)
            {
                if (AccessStack.Count == 0)
                {
                    if (TotalAccessInstances >= HardInstanceLimit)
                    {
                        throw new VeException(String.Format(ErrorStrings.FPEAccessInstancesExceedsLimit, HardInstanceLimit.ToString()));
                    }
                    else
                    {
                        ret = CreateFPENative(FPEBuilder, false);
                        TotalAccessInstances++;
                    }
                }
                else
                {
                    ret = AccessStack.Pop();
                }
            }
            return ret;
        }

        internal void ReleaseProtect(IntPtr fpe)
        {
            // Zero arrives when acquiring threw before a handle was set, because callers release
            // in finally regardless.
            if (fpe == IntPtr.Zero)
            {
                return;
            }
            lock (this)
            {
                ProtectStack.Push(fpe);
            }
        }

        internal void ReleaseAccess(IntPtr fpe)
        {
            if (fpe == IntPtr.Zero)
            {
                return;
            }
            lock (this)
            {
                AccessStack.Push(fpe);
            }
        }

        /// <summary>
        /// Destroys only handles sitting in the stacks and leaves both totals as they were.
        /// </summary>
        internal void RemoveAll()
        {
            IntPtr tmp = IntPtr.Zero;
            lock (this)
            {
                while (ProtectStack.Count != 0)
                {
                    tmp = ProtectStack.Pop();
                    SimpleAPINative.DestroyFPE(tmp);
                }
                while (AccessStack.Count != 0)
                {
                    tmp = AccessStack.Pop();
                    SimpleAPINative.DestroyFPE(tmp);
                }
            }
        }
    }
}
