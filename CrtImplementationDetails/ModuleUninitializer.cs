/*
 * Keeps one shared stack of event handlers and runs them when the application domain unloads or
 * the process exits. The static constructor creates the single instance, and that instance hooks
 * its own callback to both events. AddHandler pushes handlers under a static lock, and the
 * callback runs them under the same lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
	internal class ModuleUninitializer : Stack
	{
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);
				// Prepares the delegate for a constrained execution region before it is stored, so
				// it can run later during unload.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				// lockTaken stays false if Enter did not acquire the lock, so Exit runs only when
				// the lock is held.
				if (lockTaken)
					Monitor.Exit(@lock);
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{ _ModuleUninitializer = new ModuleUninitializer(); }

		internal static ModuleUninitializer _ModuleUninitializer;

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler handler = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}

		[PrePrepareMethod]
		[SecurityCritical]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);

				// Enumerating a Stack yields the most recently pushed handler first, so the
				// handler added last runs first.
				foreach (EventHandler handler in this)
					handler(source, arguments);
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(@lock);
			}
		}

		private static object @lock = new object();
	}
}
