/*
 * Describes the running connector process: how it was started, its assembly versions, source
 * commit and commit date, its root directory, boot time and identification. It also holds a
 * settable exit code and a method that writes all of this to the log.
 */
using System;
using System.Reflection;
using Garrera.Connector.Services;

namespace Garrera.Connector.Context
{
    internal interface IConnectorContext
    {
        bool IsInteractiveSession { get; }
        bool IsWindowsService { get; }
        bool IsRunByGarreraErpStandalone { get; }

        string AssemblyFileVersion { get; }

        string AssemblyInformationalVersion { get; }

        string GitCommit { get; }

        DateTime GitCommitDate { get; }

        string RootDirectory { get; }

        int ExitCode { get; set; }

        void WriteToLog();

        DateTimeOffset BootedTime { get; }

        IConnectorIdentification Identification { get; }
    }
}
