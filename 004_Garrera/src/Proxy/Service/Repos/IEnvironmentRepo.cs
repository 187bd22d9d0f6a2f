/*
 * Disposable contract for reading environment data: license bytes, admins, users and their rights,
 * the admins they can reach, and access details for a user in an admin.
 */
using Garrera.Gateway.CloudContracts.BocasCommands;
using System;
using System.Collections.Generic;

namespace Garrera.Proxy.Service.Repos
{
    interface IEnvironmentRepo : IDisposable
    {
        /// <summary>
        /// License data moves as raw bytes in both directions.
        /// </summary>
        byte[] LicentieData();
        void PutLicentieData(byte[] data);
        List<AdminDescriptor> Admins();
        List<GebruikerDescriptor> Gebruikers();
        string[] GetRechtenFromGebruiker(string gebruiker);
        List<EnvironmentRepo.ToegankelijkeAdmin> ToegankelijkeAdmins();
        Guid TryReadGarreraProxyUid();
        /// <summary>
        /// Writes the uid that TryReadGarreraProxyUid reads.
        /// </summary>
        void TryInsertGarreraProxyUid(Guid uid);
        List<ToegangsDescriptor> AdminInfo(string admincode, string gebruikerscode);
    }
}
