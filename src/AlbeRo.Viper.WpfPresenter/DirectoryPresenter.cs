/*
 * Holds the committed job, algorithm and updates directories alongside editable "New" copies, so a
 * settings view can change and validate them without touching the committed values. Each "New"
 * value lives in a change notifier that reports edits through NotifyAction. Validation goes
 * through IDataErrorInfo, which hands each "New" path to the owning JobRunnerPresenter. Reset
 * copies the committed values back over the edits.
 */
using System;

namespace AlbeRo.Viper.WpfPresenter
{
    public class DirectoryPresenter : PresenterBase, System.ComponentModel.IDataErrorInfo
	{
		readonly private JobRunnerPresenter appPresenter;

		private ChangeNotifier<string> newJobDirectory;
		private ChangeNotifier<string> newAlgoDirectory;
		private readonly ChangeNotifier<string> _newUpdatesDirectory;

		public DirectoryPresenter(JobRunnerPresenter appPresenter, string jobDirectory, string algoDirectory, string updateDirectory)
		{
			// Each notifier is tied to the property it backs, so assigning its Value reports a
			// change for that property.
			newJobDirectory = new ChangeNotifier<string>(() => NewJobDirectory, NotifyAction);
			newAlgoDirectory = new ChangeNotifier<string>(() => NewAlgoDirectory, NotifyAction);
			_newUpdatesDirectory = new ChangeNotifier<string>(() => NewUpdatesDirectory, NotifyAction);

			this.appPresenter = appPresenter;
			// Committed and pending values start out equal, so a fresh presenter shows no edits
			// and Reset has matching values to restore.
			AlgoDirectory = algoDirectory;
			newAlgoDirectory.Value = algoDirectory;
			JobDirectory = jobDirectory;
			newJobDirectory.Value = jobDirectory;
			UpdatesDirectory = updateDirectory;
			_newUpdatesDirectory.Value = updateDirectory;
		}

		/// <summary>
		/// A missing updates directory defaults to String.Empty, so neither the committed nor the
		/// pending value is null.
		/// </summary>
		public DirectoryPresenter(JobRunnerPresenter appPresenter, string jobDirectory, string algoDirectory)
			: this(appPresenter, jobDirectory, algoDirectory, String.Empty)
		{

		}

		/// <summary>
		/// Chains through the three-argument constructor, so both the algorithm and updates
		/// directories become String.Empty.
		/// </summary>
		public DirectoryPresenter(JobRunnerPresenter appPresenter, string jobDirectory)
			: this(appPresenter, jobDirectory, String.Empty)
		{

		}

		#region Data

		public string JobDirectory { get; set; }

		public string NewJobDirectory
		{
			get { return newJobDirectory.Value; }
			set { newJobDirectory.Value = value; }
		}

		public string AlgoDirectory { get; set; }

		public string NewAlgoDirectory
		{
			get { return newAlgoDirectory.Value; }
			set { newAlgoDirectory.Value = value; }
		}

		public string UpdatesDirectory { get; set; }

		public string NewUpdatesDirectory 
		{
			get { return _newUpdatesDirectory.Value; }
			set { _newUpdatesDirectory.Value = value; }
		}

		#endregion

		#region IDataErrorInfo Implementation

		public string Error
		{
			// Returning null means the object as a whole never reports an error; only the
			// per-property indexer below does.
			get { return null; }
		}

		/// <summary>
		/// Only the three "New" properties are checked, each by the same CheckNewDirectoryForError
		/// call on appPresenter. Any other property name leaves result null, which means no error.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				string result = null;

				switch (columnName)
				{
					case ("NewJobDirectory"):
						result = appPresenter.CheckNewDirectoryForError(NewJobDirectory);
						break;
					case ("NewAlgoDirectory"):
						result = appPresenter.CheckNewDirectoryForError(NewAlgoDirectory);
						break;
					case ("NewUpdatesDirectory"):
						result = appPresenter.CheckNewDirectoryForError(NewUpdatesDirectory);
						break;
				}
				return result;
			}
		}

		#endregion

		/// <summary>
		/// Assigns through the properties so each notifier reports the change and bound views
		/// update.
		/// </summary>
		public void Reset()
		{
			NewAlgoDirectory = AlgoDirectory;
			NewJobDirectory = JobDirectory;
			NewUpdatesDirectory = UpdatesDirectory;
		}
	}
}
