/*
 * Implementations reorder the passed list in place, because SortFileOrder returns nothing.
 */
using System.Collections.Generic;
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Models
{
	public interface IDownloadOrderStrategy
	{
		void SortFileOrder(List<ManifestFile> filesToDownload);
	}
}
