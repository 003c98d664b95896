/*
 * Opens a D7FileReader for a named file on a worker thread and publishes the resolved path, the
 * file size and the reader as version-tracked outputs. Assigning FileReader through the ForkyVar
 * setter disposes the previous reader, so clearing the name or disposing the bot also closes the
 * file.
 */
using Dravario.Base.Forky;

namespace Dravario.Base.D7.Bots;

public class D7OpenBot : ForkyBot, IDisposable
{
	/// <summary>
	/// File name to open.
	/// </summary>
	public ForkyRef<string> FileNameRef { get; init; } = new();

	/// <summary>
	/// File with full resolved path
	/// </summary>
	public ForkyVar<string> FilePath { get; init; } = new();

	public ForkyVar<ulong> FileSize { get; init; } = new();

	/// <summary>
	/// Opened file reader.
	/// </summary>
	public ForkyVar<D7FileReader> FileReader { get; init; } = new();
	private static readonly IReadOnlyDictionary<string, string> EmptyAttributes = new Dictionary<string, string>();
	public IReadOnlyDictionary<string, string> D7Attributes 
		=> FileReader.Value != null 
			? FileReader.Value.Attributes 
			: EmptyAttributes;

	protected override async Task RunIfNeeded(CancellationToken cancellationToken = default)
	{
		await Task.Run
		(
			()=> { RunImpl(cancellationToken); }, 
			cancellationToken
		);
	}

	private void RunImpl(CancellationToken cancellationToken)
	{
		if (FileNameRef.Value == null || (FileNameRef.Value != null && FileNameRef.Value.Length == 0))
		{
			FileReader.Value = null;
			return;
		}
		if (cancellationToken.IsCancellationRequested)
			return;

		var filePathVersion = FilePath.Version;
		FilePath.Value = Path.GetFullPath(FileNameRef.Value);
		FileInfo fileInfo = new(FilePath.Value);

		var fileSizeVersion = FileSize.Version;
		// FileInfo.Length throws FileNotFoundException when the file is missing, so no reader is
		// opened for it.
		FileSize.Value = (ulong)fileInfo.Length;

		// Versions move only when the setter sees a different value, so an unchanged path and size
		// with a reader already open skip reopening.
		if (fileSizeVersion == FileSize.Version && filePathVersion == FilePath.Version && FileReader.Value != null)
			return;

		if (cancellationToken.IsCancellationRequested)
			return;

		D7FileReader reader = new(FilePath.Value);
		FileReader.Value = reader;
	}

	/// <summary>
	/// Disposable implementation.
	/// </summary>
	private int disposed_;
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing) return;
		// Only the first call gets past the counter, so the reader is disposed once.
		if (Interlocked.Increment(ref disposed_) != 1) return;
		FileReader.Value = null;
	}
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
