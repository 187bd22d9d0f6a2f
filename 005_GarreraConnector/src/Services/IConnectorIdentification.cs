/*
 * Holds the connector's identity: its LicentieNummer, the proxy Guid and the identification as
 * JSON. A public key can be loaded from RSA XML. ReadIdentification returns whether a valid
 * identification was found, together with an error message. The identification can be written as a
 * JWT or as plain text.
 */
using Garrera.Gateway.CloudContracts.Models;
using Newtonsoft.Json.Linq;
using System;

namespace Garrera.Connector.Services
{
    internal interface IConnectorIdentification
    {
        LicentieNummer LicentieNummer { get; set; }

        Guid UidProxy { get; }

        JObject IdentificationAsJson { get; set; }


        string PathToIdentificationJwtFile { get; }

        void LoadPublicKey(string rsaKeyInXml);

        (bool foundAndValid, string errorMessage) ReadIdentification();

        void WriteIdentificationJwt(string identificationJwt);

        void WriteIdentificationPlainText();

        void WriteIdentificationPlainText(string identificationJson);

    }
}
