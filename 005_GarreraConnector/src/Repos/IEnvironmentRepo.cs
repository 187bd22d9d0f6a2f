/*
 * Disposable repository for environment-wide data. It reads and writes the LicentieData bytes and
 * lists Admins, Gebruikers and ToegankelijkeAdmins. It also returns the rights of one gebruiker
 * and the AdminInfo for an admin code, and reads or inserts the proxy Guid.
 */
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudContracts.BocasCommands;

namespace Garrera.Connector.Repos
{
    internal interface IEnvironmentRepo : IDisposable
    {
        byte[] LicentieData();

        void PutLicentieData(byte[] data);

        List<AdminDescriptor> Admins();

        List<GebruikerDescriptor> Gebruikers();

        string[] GetRechtenFromGebruiker(string gebruiker);

        List<EnvironmentRepo.ToegankelijkeAdmin> ToegankelijkeAdmins();

        Guid TryReadGarreraProxyUid();

        void TryInsertGarreraProxyUid(Guid uid);

        List<ToegangsDescriptor> AdminInfo(string admincode, string gebruikerscode);
    }
}
