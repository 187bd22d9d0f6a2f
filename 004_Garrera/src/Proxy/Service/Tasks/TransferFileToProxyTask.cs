/*
 * Downloads the file at the command's URI with an HttpClient and writes it to the locally resolved
 * destination path. The result reports that local path.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudContracts.TaskFrames;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Proxy.Service.Tasks
{
    internal class TransferFileToProxyTask : ProxyTaskWithResult<TransferFileToProxyResult>
    {
        private readonly TransferFileCommand _command;

        public TransferFileToProxyTask(TransferFileCommand command)
        {
            _command = command;
        }

        protected override async Task<TransferFileToProxyResult> Execute(IProgress<ProxyTaskProgress> progressReporter, CancellationToken token)
        {
            string localPathOfFile = LocalPathResolver.ResolvePath(_command.DestinationPath);

            // EnsureSuccessStatusCode throws on a non-success response, faulting the task before
            // any file is created. File.Create then overwrites any existing file at the path.
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Get, _command.FileToTransfer))
            using (var response = (await client.SendAsync(request)).EnsureSuccessStatusCode())
            using (var contentStream = await response.Content.ReadAsStreamAsync())
            using (MD5.Create())
            using (var file = File.Create(localPathOfFile))
            {

                // The whole body is streamed without checking the token, and it is flushed before
                // the path is reported.
                await contentStream.CopyToAsync(file);
                await file.FlushAsync();

                var result = new TransferFileToProxyResult
                {
                    LocalPathOfFile = localPathOfFile
                };

                return result;
            }
        }

        protected override void InitializeProgress()
        {
            // Nothing in Execute reports progress, so the status keeps the initial values set
            // here.
            Progress = new TransferFileToProxyTaskProgess(GetType().Name);
        }
    }

    internal class TransferFileToProxyResult
    {
        public string LocalPathOfFile { get; set; }
    }
}
