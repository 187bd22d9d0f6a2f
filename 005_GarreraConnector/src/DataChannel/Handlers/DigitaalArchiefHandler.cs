/*
 * Returns the contents of a file referenced by a digital archive record, looked up by record id in
 * the administration named by the admin code. The repository stays open only for the record lookup
 * and is disposed before any file access. A lookup error is rethrown wrapped in a ProxyException.
 * A missing record, a blank file name or an absent file each yield a failed reply with a reason;
 * otherwise the whole file is read into memory and returned with its path and name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garrera.Connector.Repos;
using Garrera.Connector.Services;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Exceptions;

namespace Garrera.Connector.DataChannel.Handlers
{
    internal class DigitaalArchiefHandler : IDigitaalArchiefHandler
    {
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IAdministratieLocks _administratieLocks;
        private readonly IGarreraUserRightsCacheService _userRightsCacheService;
        private readonly IProxyMonitor _monitor;

        public DigitaalArchiefHandler(
            IRepositoryFactory repositoryFactory,
            IAdministratieLocks administratieLocks,
            IGarreraUserRightsCacheService userRightsCacheService,
            IProxyMonitor monitor)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _monitor = monitor;
        }

        public async Task<GetDigitaalArchiefReply> GetDigitaalArchiefFile(GetDigitaalArchiefCommand cmd)
        {
            DigitaalArchief digitaalArchief;
            using (var repo = _repositoryFactory.BuildDigitaalArchiefRepoForAdmin(cmd.AdminCode, _monitor))
            {
                try
                {
                    digitaalArchief = repo.GetDigitaalArchief(cmd.DigitaalArchiefId);
                }
                catch (Exception ex)
                {
                    // The original exception is kept as the inner exception.
                    throw new ProxyException("Failed to retrieve the Garrera user rights from database", ex);
                }
            }

            // The checks run in order, so the reason names the first problem found: no record,
            // then no file name, then no file on disk.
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

            if (!File.Exists(digitaalArchief.Bestandsnaam))
            {
                return new GetDigitaalArchiefReply
                {
                    ExecutedSuccessfully = false,
                    ReasonFailed = "The file linked to the digitaal archief does not exist"
                };
            }

            byte[] fileInBytes;

            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for reading or writing.
            using (FileStream SourceStream = File.Open(digitaalArchief.Bestandsnaam, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The buffer is sized from the stream length, and ReadExactlyAsync either fills it
                // completely or throws EndOfStreamException, so a file that shrinks during the
                // read fails rather than returning a partly filled buffer.
                fileInBytes = new byte[SourceStream.Length];
                await SourceStream.ReadExactlyAsync(fileInBytes, 0, (int)SourceStream.Length);
            }

            // TotalFileSize is the number of bytes returned. FileName is only the last path
            // segment, while LocalPathOfFile keeps the full stored path.
            return new GetDigitaalArchiefReply
            {
                DigitaalArchiefId = digitaalArchief.Id,

                ExecutedSuccessfully = true,
                FileInBytes = fileInBytes,
                TotalFileSize = fileInBytes.Length,
                LocalPathOfFile = digitaalArchief.Bestandsnaam,
                FileName = Path.GetFileName(digitaalArchief.Bestandsnaam)
            };
        }
    }
}
