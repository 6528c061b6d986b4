/*
 * Hashes downloaded files one at a time on a single background thread. Callers enqueue work
 * through QueueFile; the worker takes one task at a time under _taskLock, hashes it outside that
 * lock and then runs the callback only if the task was not cancelled meanwhile. CancelJob and
 * WaitOnPendingTasks let a job drop its own queued work or wait for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Utilities;
using Serilog;

namespace Amazon.MCP.Plugin.Download.Models
{
	/// <summary>
	/// There could be a lot of large files that take a while to hash. Since these operations aren't critical,
	/// verify hashes in background on a separate thread 
	/// </summary>
	public class FileHashVerifier : Singleton<FileHashVerifier>
	{
		/// <summary>
		/// The worker starts at construction; as a background thread it does not keep the process
		/// alive.
		/// </summary>
		public FileHashVerifier()
		{
			_worker = new Thread(hashVerifyWorkerThreadLoop)
			{
				Name = "HashVerification",
				IsBackground = true,
				Priority = ThreadPriority.Normal
			};
			_worker.Start();
		}

		/// <summary>
		/// Taking the shutdown lock waits for any hash in progress to finish before the thread is
		/// stopped.
		/// </summary>
		public void Shutdown()
		{
			lock (_shutdownSafetyLock)
			{
				_worker.Abort();
			}
		}

		// Call when download job is cancelled so game can exit cleanly
		public void CancelJob(DownloadJob job)
		{
			// Rebuilds the queue without this job's tasks. Clearing _currentTask makes the worker
			// drop the result of a hash already in progress, because the callback runs only while
			// the task is still current.
			lock (_taskLock)
			{
				_pendingTasks = new Queue<FileHashTask>(_pendingTasks.Where(t => job != t.Job));
				if (_currentTask?.Job == job)
				{
					_currentTask = null;
				}
			}
		}
		
		public void QueueFile(DownloadJob job, DownloadFile file, bool forced, HashCache hashCache, Action<DownloadFile, bool> callbackOnComplete)
		{
			lock (_taskLock)
			{
				_pendingTasks.Enqueue(new FileHashTask()
				{
					Job = job,
					File = file,
					Forced = forced,
					HashCache = hashCache,
					CallbackOnComplete = callbackOnComplete
				});
			}
		}

		public int GetPendingTaskCount()
		{
			lock (_taskLock)
			{
				return _pendingTasks.Count + (_currentTask != null ? 1 : 0);
			}
		}
		
		/// <summary>
		/// Counts this job's queued tasks plus the one being hashed, if that task belongs to the
		/// job.
		/// </summary>
		public int GetPendingTaskCount(DownloadJob job)
		{
			lock (_taskLock)
			{
				return _pendingTasks.Count(t => t.Job == job) + (_currentTask?.Job == job ? 1 : 0);
			}
		}

		/// <summary>
		/// Polls every 50 ms until the job has no queued or running task.
		/// </summary>
		public async Task WaitOnPendingTasks(DownloadJob job)
		{
			while (GetPendingTaskCount(job) > 0)
			{
				await Task.Delay(TimeSpan.FromMilliseconds(50));
			}
		}

		private void hashVerifyWorkerThreadLoop()
		{
			while (true)
			{
				FileHashTask task = null;
				
				lock (_taskLock)
				{
					if (_pendingTasks.Count > 0)
					{
						_currentTask = _pendingTasks.Dequeue();
						task = _currentTask;
					}
				}

				if (task != null)
				{
					string currentHashString;
					// The hash runs outside _taskLock, so QueueFile and CancelJob are not blocked
					// by a long hash.
					lock (_shutdownSafetyLock)
					{
						currentHashString = task.HashCache.UpdateFileHash(task.File.Dest, task.Forced);
					}

					// Uses the same comparison as the download scan, ignoring leading zeros and
					// letter case.
					bool hashMatch = task.File.VerificationValue.Data
						.TrimStart('0')
						.Equals(currentHashString.TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
					if (!hashMatch)
					{
						Log.Warning($"File verification hashing failed in file '{task.File.Dest}'");
					}

					lock(_taskLock)
					{
						if (task == _currentTask)
						{
							// The callback runs on the worker thread while _taskLock is held, so
							// it must not wait on anything that needs this lock.
							task.CallbackOnComplete(task.File, hashMatch);
						}

						_currentTask = null;
					}
				}
				else
				{
					// When the queue is empty, the worker polls every 50 ms.
					Thread.Sleep(50);
				}
			}
			// ReSharper disable once FunctionNeverReturns
		}

		private class FileHashTask
		{
			public DownloadJob Job { get; set; }
			public DownloadFile File { get; set; }
			public bool Forced { get; set; }
			public HashCache HashCache { get; set; }
			public Action<DownloadFile, bool> CallbackOnComplete { get; set; }
		}

		private readonly Thread _worker;
		private FileHashTask _currentTask;
		
		private Queue<FileHashTask> _pendingTasks = new Queue<FileHashTask>();
		private readonly object _taskLock = new object();
		private readonly object _shutdownSafetyLock = new object();
		
	}
}
