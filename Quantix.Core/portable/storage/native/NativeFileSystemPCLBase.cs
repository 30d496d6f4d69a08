/*
 * Holds the drive-type, file-mode and base state used by concrete native file systems.
 * NativeFileSystemPclBase2 keeps mutable lists of the last seen drives, exposes them read-only
 * through the base class's abstract properties, and offers name-based lookup and de-duplicated
 * insertion for subclasses. It also owns a CancellationTokenSource for subclass background work,
 * which Dispose cancels before the lists are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace com.ixberel.portable.storage.native
{
	public enum EnumDriveType
	{
	    CD_ROM,
	    FIXED,
	    NETWORK,
	    RAM,
	    REMOVABLE,
	    UNKNOWN,
	    /// <summary>
	    /// The mixed-case names are aliases that share the numeric value of an upper-case member,
	    /// so both spellings compare equal.
	    /// </summary>
	    Ram = RAM,
	    Removable = REMOVABLE,
	    OtgDevice = RAM
    };

	public enum EnumFileMode
	{
	    APPEND,
	    CREATE,
	    CREATENEW,
	    OPEN,
	    OPEN_OR_CREATE,
	    TRUNCATE,
	    Open = OPEN,
	    Create = CREATE
    };

    public abstract class NativeFileSystemPclBase2 : NativeFileSystemPclBase, IDisposable
    {
        /// <summary>
        /// Each list is created empty in the constructor, so subclasses can add to them immediately
        /// without null checks until Dispose runs.
        /// </summary>
        protected IList<INativeDrive> lastAvailableDriveList;
        protected IList<INativeDrive> lastAvailableSdCardDrivesList;
        protected IList<INativeDrive> lastAvailableUsbDrivesList;
	    protected CancellationTokenSource cancellationTokenSource;
	    protected IList<string> knownSdCardDrivesList; 

	    protected NativeFileSystemPclBase2()
	    {
            cancellationTokenSource = new CancellationTokenSource();
            lastAvailableDriveList = new List<INativeDrive>();
            lastAvailableSdCardDrivesList = new List<INativeDrive>();
            lastAvailableUsbDrivesList = new List<INativeDrive>();
	        knownSdCardDrivesList = new List<string>();
	    }

        /// <summary>
        /// The cast succeeds because the constructor stores a List&lt;T&gt;, which implements
        /// IReadOnlyList&lt;T&gt;; any list a subclass assigns here must also implement it. After
        /// Dispose these properties return null.
        /// </summary>
        public override IReadOnlyList<INativeDrive> AvailableSdCardDrives => (IReadOnlyList<INativeDrive>) lastAvailableSdCardDrivesList;

        public override IReadOnlyList<INativeDrive> AvailableUsbDrives => (IReadOnlyList<INativeDrive>) lastAvailableUsbDrivesList;

        public override IReadOnlyList<string> KnownSdcardDriveNames => (IReadOnlyList<string>) knownSdCardDrivesList;

        public virtual void Dispose()
		{
			// Cancel comes before Dispose so that any work observing the token is signalled;
			// calling Cancel on a disposed source would throw.
			cancellationTokenSource?.Cancel();
			cancellationTokenSource?.Dispose();
			
			lastAvailableDriveList?.Clear();
			lastAvailableDriveList = null;

			lastAvailableSdCardDrivesList?.Clear();
			lastAvailableSdCardDrivesList = null;

			lastAvailableUsbDrivesList?.Clear();
			lastAvailableUsbDrivesList = null;

			cancellationTokenSource = null;
		}

		/// <summary>
		/// Duplicates are detected by drive Name, so re-adding a drive with the same name leaves
		/// the list unchanged.
		/// </summary>
		protected void ConditionallyAddSdCardDrive(INativeDrive nativeDrive)
		{
			if (!DriveIsInList(nativeDrive, lastAvailableSdCardDrivesList))
			{
				lastAvailableSdCardDrivesList.Add(nativeDrive);
			}
		}

		/// <summary>
		/// Returns false when either argument is null; otherwise it matches on exact,
		/// case-sensitive Name equality, so "SD" and "sd" count as different drives.
		/// </summary>
		protected bool DriveIsInList(INativeDrive nativeDrive, IList<INativeDrive> nativeDrives)
		{
		    return CheckParameters(nativeDrive, nativeDrives) && 
                   nativeDrives.Any(candidate => candidate.Name.Equals(nativeDrive.Name) );
		}

		/// <summary>
		/// Yields null for a null or empty name, a null list, or no match; with several matches,
		/// the first in list order wins.
		/// </summary>
		protected INativeDrive RetrieveDriveFromList(string name, IList<INativeDrive> nativeDrives)
		{
		    return CheckParameters2(name, nativeDrives ) ? 
                nativeDrives.FirstOrDefault(candidate => candidate.Name.Equals(name)) : null;
		}

		private bool CheckParameters(INativeDrive nativeDrive, IList<INativeDrive> nativeDrives)
		{
		    return nativeDrive != null && nativeDrives != null;
		}

        private bool CheckParameters2(string name, IList<INativeDrive> nativeDrives)
        {
            return !string.IsNullOrEmpty(name) && nativeDrives != null;
        }
    }
}
