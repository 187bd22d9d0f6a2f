/*
 * Returns the contents of a file linked to a digitaal archief record. It first looks the record up
 * by id in the database of the given administration, then reads the file at the record's
 * Bestandsnaam path. A missing record, an empty path or a missing file each give a reply with
 * ExecutedSuccessfully false and a reason instead of an exception. On success the reply carries
 * the bytes, their length, the local path and the bare file name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garrera.Connector.Service.Repos;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Proxy.Service.Handlers;
using Garrera.Proxy.Service.Repos;
using Garrera.Proxy.Service.Services;

namespace Garrera.Connector.Service.DataChannel.Handlers
{
    internal class DigitaalArchiefHandler : IDigitaalArchiefHandler
    {
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IAdministratieLocks _administratieLocks;
        private readonly IGarreraUserRightsCacheService _userRightsCacheService;
        private readonly IProxyMonitor _monitor;

        public DigitaalArchiefHandler(IRepositoryFactory repositoryFactory, IAdministratieLocks administratieLocks,
            IGarreraUserRightsCacheService userRightsCacheService, IProxyMonitor monitor)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _monitor = monitor;
        }

        public async Task<GetDigitaalArchiefReply> GetDigitaalArchiefFile(GetDigitaalArchiefCommand cmd)
        {
            DigitaalArchief digitaalArchief;
            // The using block ends once the record is fetched, so the repo is disposed before any
            // file work starts.
            using (var repo = _repositoryFactory.BuildDigitaalArchiefRepoForAdmin(cmd.AdminCode, _monitor))
            {
                try
                {
                    digitaalArchief = repo.GetDigitaalArchief(cmd.DigitaalArchiefId);
                }
                catch (Exception e)
                {
                    // Any database failure is wrapped in a ProxyException, with the original
                    // exception kept as the inner exception.
                    throw new ProxyException("Failed to retrieve the Garrera user rights from database", e);
                }
            }

            // A lookup that finds no record is reported back as a failed reply rather than thrown.
            if (digitaalArchief == null)
            {
                return new GetDigitaalArchiefReply
                {
                    ExecutedSuccessfully = false,
                    ReasonFailed = "There wasn't a digitaal archief record"
                };
            }

            if (string.IsNullOrWhiteSpace(digitaalArchief.Bestandsnaam))
            {
                return new GetDigitaalArchiefReply
                {
                    ExecutedSuccessfully = false,
                    ReasonFailed = "The digitaal archief record does not contain a bestandsnaam"
                };
            }

            // This is checked after the path has been confirmed non-blank, so File.Exists only
            // ever sees a real path string.
            if (!File.Exists(digitaalArchief.Bestandsnaam))
            {
                return new GetDigitaalArchiefReply
                {
                    ExecutedSuccessfully = false,
                    ReasonFailed = "The file linked to the digitaal archief does not exist"
                };
            }

            byte[] fileInBytes;
            // FileShare.ReadWrite lets the file be opened even while another process has it open
            // for reading or writing.
            using (var SourceStream = File.Open(digitaalArchief.Bestandsnaam, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The buffer is sized to the stream length, so the whole file is held in memory at
                // once.
                fileInBytes = new Byte[SourceStream.Length];
                await SourceStream.ReadAsync(fileInBytes, 0, (int) SourceStream.Length);
            }

            return new GetDigitaalArchiefReply
            {
#pragma warning disable 612
                FileInBytes = fileInBytes, // DEPRECATED
#pragma warning restore 612
                ExecutedSuccessfully = true,
                DigitaalArchiefId = digitaalArchief.Id,
                TotalFileSize = fileInBytes.Length,
                LocalPathOfFile = digitaalArchief.Bestandsnaam,
                FileName = Path.GetFileName(digitaalArchief.Bestandsnaam)
            };
        }
    }
}
