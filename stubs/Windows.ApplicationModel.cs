// Stand-in for Windows: the app package's identity and the background-task host types that
// AuthenticationTask uses, with the instance that the host's part hands to Run. Not the real
// Windows API; the package version is the assembly version set in the build file.
using System;

namespace Windows.ApplicationModel
{
	public sealed class Package
	{
		public static Package Current { get; } = new Package();

		public PackageId Id { get; } = new PackageId();
	}

	public sealed class PackageId
	{
		public PackageVersion Version
		{
			get
			{
				Version version = typeof(Package).Assembly.GetName().Version;
				return new PackageVersion((ushort)version.Major, (ushort)version.Minor, (ushort)version.Build);
			}
		}
	}

	public struct PackageVersion
	{
		public ushort Major;
		public ushort Minor;
		public ushort Build;

		public PackageVersion(ushort major, ushort minor, ushort build)
		{
			Major = major;
			Minor = minor;
			Build = build;
		}
	}
}

namespace Windows.ApplicationModel.Background
{
	public interface IBackgroundTask
	{
		void Run(IBackgroundTaskInstance taskInstance);
	}

	public interface IBackgroundTaskInstance
	{
		BackgroundTaskRegistration Task { get; }

		BackgroundTaskDeferral GetDeferral();
	}

	public sealed class BackgroundTaskRegistration
	{
		public BackgroundTaskRegistration(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public sealed class BackgroundTaskDeferral
	{
		public bool IsCompleted { get; private set; }

		/// <summary>
		/// Tells the host that the task has finished its work.
		/// </summary>
		public void Complete()
		{
			IsCompleted = true;
		}
	}

	/// <summary>
	/// The instance that the host's part creates and hands to IBackgroundTask.Run.
	/// </summary>
	public sealed class BackgroundTaskInstance : IBackgroundTaskInstance
	{
		public BackgroundTaskInstance(string name)
		{
			Task = new BackgroundTaskRegistration(name);
		}

		public BackgroundTaskRegistration Task { get; }

		/// <summary>
		/// The deferral that the task took last, for the host to see whether it was completed.
		/// </summary>
		public BackgroundTaskDeferral Deferral { get; private set; }

		/// <summary>
		/// Gives the task a deferral, so that the host waits for it to be completed.
		/// </summary>
		public BackgroundTaskDeferral GetDeferral()
		{
			Deferral = new BackgroundTaskDeferral();
			return Deferral;
		}
	}
}
