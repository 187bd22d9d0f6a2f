/*
 * Loads, holds and saves the connector's identity as a JSON object, and exposes its license number
 * and connector Guid as typed properties over that object. ReadIdentification fills Identification
 * once. It first tries a signed token in the local application data folder. On standalone
 * terminal-server installs it then tries a plain JSON file under the server admins path, and on
 * other installs a connector Guid from the registry. The write methods store a token or JSON text
 * at those same paths and log instead of throwing when access is denied. Both file paths are
 * computed lazily and cached in fields.
 */
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Exceptions;
using Garrera.Connector.Service.Keys;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace Garrera.Connector.Service.Services
{
    class ConnectorIdentification
    {
        /// <summary>
        /// Supplies the RSA public key that verifies the token's RS256 signature; when it is null
        /// the token file is skipped entirely.
        /// </summary>
        private readonly ValidationKey _validationKey;

        private readonly IProxyMonitor _monitor;

        private readonly ConnectorIdentification_Settings _settings;


        /// <summary>
        /// Cached plain text path; it stays null outside standalone terminal-server hosting, and
        /// the read and write paths treat null as meaning there is no plain text file.
        /// </summary>
        private string _pathToIdentificationPlainTextFile;

        private string _pathToIdentificationJwtFile;

        public ConnectorIdentification(ValidationKey validationKey, IProxyMonitor monitor,
            IConfiguration config)
        {
            _validationKey = validationKey;
            _monitor = monitor;

            _settings = new ConnectorIdentification_Settings();
            // Bind copies configuration values onto settings properties with matching names; keys
            // with no matching property are ignored.
            config.Bind(_settings);
        }

        /// <summary>
        /// Raw identity payload, null until ReadIdentification succeeds or a caller assigns it; the
        /// typed properties below read and write its keys directly.
        /// </summary>
        public JObject Identification { get; set; }

        /// <summary>
        /// Requires Identification to be loaded and to hold a LicentieNummer key, otherwise the
        /// getter throws a NullReferenceException, as happens after the registry fallback, which
        /// stores only ConnectorUid.
        /// </summary>
        public LicentieNummer LicentieNummer
        {
            get => new LicentieNummer(Identification["LicentieNummer"].ToString());
            set => Identification["LicentieNummer"] = value.ToString();
        }

        public Guid UidProxy
        {
            get
            {
                // A missing identification maps to Guid.Empty, the same value the registry
                // fallback treats as absent.
                if (Identification == null)
                    return Guid.Empty;
                // Guid.Parse throws FormatException if the stored value is not a Guid string.
                return Guid.Parse(Identification["ConnectorUid"].ToString());
            }
            // The D format writes the Guid as 8-4-4-4-12 hex digits separated by hyphens, without
            // braces.
            set => Identification["ConnectorUid"] = value.ToString("D");
        }

        internal string PathToIdentificationJwtFile
        {
            get
            {
                // Computed on first use and then reused, so the folder lookup runs once per
                // instance.
                if (_pathToIdentificationJwtFile == null)
                {
                    string appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    _pathToIdentificationJwtFile = Path.Combine(appDataLocal, "GarreraSoftware", "ConnectorIdentification.dat");
                }
                return _pathToIdentificationJwtFile;
            }
        }

        public void WriteIdentificationJwt(string identificationJwt)
        {
            try
            {
                // The folder is created on first run because File.WriteAllText does not create
                // missing directories.
                string directory = Path.GetDirectoryName(PathToIdentificationJwtFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Overwrites any previous token; only UnauthorizedAccessException is caught, so
                // other IO errors reach the caller.
                File.WriteAllText(PathToIdentificationJwtFile, identificationJwt);
            }
            catch (UnauthorizedAccessException)
            {
                _monitor.Error("Not enough permissions to write to the file: " + PathToIdentificationJwtFile);
            }
        }

        [Obsolete("This version of writing should be removed in next versions.. We want Bocas to pass the contents of the identification file.")]
        public void WriteIdentificationPlainText()
        {
            // Serializes the current Identification, which must not be null here.
            WriteIdentificationPlainText(Identification.ToString());
        }

        public void WriteIdentificationPlainText(string identificationJson)
        {
            try
            {
                // When no plain text path applies, because the host is not a standalone terminal
                // server, the write is skipped without any message.
                if (!string.IsNullOrEmpty(PathToIdentificationPlainTextFile))
                {
                    File.WriteAllText(PathToIdentificationPlainTextFile, identificationJson);
                }
            }
            catch (UnauthorizedAccessException)
            {
                _monitor.Error("Not enough permissions to write to the file: " + PathToIdentificationPlainTextFile);
            }
        }

        public (bool success, string msg) ReadIdentification()
        {
            // Only the first successful call does real work; later calls return success without
            // rereading any file.
            if (Identification == null)
            {
                // The token is tried only when a verification key exists and the file is present;
                // otherwise control falls through to the fallbacks below.
                if (_validationKey.PublicKey != null && File.Exists(PathToIdentificationJwtFile))
                {
                    var identificationJwt = File.ReadAllText(PathToIdentificationJwtFile);

                    // An empty token file also falls through to the fallbacks rather than failing.
                    if (!string.IsNullOrEmpty(identificationJwt))
                    {
                        // Expired, badly signed or malformed tokens return failure at once without
                        // trying the fallbacks; other exceptions, such as a payload that is not
                        // valid JSON, propagate to the caller.
                        try
                        {
                            // Decode checks the RS256 signature against the public key and the
                            // expiry claim before returning the JSON payload, so an unverified
                            // payload never reaches Identification.
                            var json = new JwtBuilder()
                                .WithAlgorithm(new RS256Algorithm(_validationKey.PublicKey))
                                .MustVerifySignature().Decode(identificationJwt);

                            Identification = JObject.Parse(json);
                            return (true, string.Empty);
                        }
                        catch (TokenExpiredException)
                        {
                            _monitor.Warning("The token in file " + PathToIdentificationJwtFile + " was expired. This connector will have a new identity in Garrera Connector Cloud.");
                            return (false, "The ConnectorIdentification.dat file was expired");
                        }
                        catch (SignatureVerificationException)
                        {
                            _monitor.Error("The signature of the jwt in file " + PathToIdentificationJwtFile + " is not valid.");
                            return (false, "The ConnectorIdentification.dat file was corrupt");
                        }
                        catch (InvalidTokenPartsException)
                        {
                            _monitor.Error("The token from " + PathToIdentificationJwtFile + " is invalid. It does not container 3 sections seperated by dots. The contents of the file was: " + identificationJwt);
                            return (false, "The ConnectorIdentification.dat file was corrupt");
                        }
                    }
                }

                // Standalone terminal-server installs read the plain JSON file; all other installs
                // use the Guid stored in the registry.
                if (Bootstrap.Instance.IsStandAlone && Bootstrap.Instance.IsTerminalServerHosted)
                {
                    if (string.IsNullOrEmpty(PathToIdentificationPlainTextFile))
                    {
                        var msg = $"The {PathToIdentificationPlainTextFile} is null, this path is only available on connectors running on terminalservers and garrera standalone versions.";
                        _monitor.Warning(msg);
                        return (false, msg);
                    }
                    if (File.Exists(PathToIdentificationPlainTextFile))
                    {
                        string contents = null;
                        try
                        {
                            contents = File.ReadAllText(PathToIdentificationPlainTextFile);
                            // JSON parse errors land in the general catch below, so a malformed
                            // file returns failure and logs the exception instead of throwing.
                            Identification = JObject.Parse(contents);

                            return (true, string.Empty);
                        }
                        catch (IOException io)
                        {
                            var msg = "Error orccured while reading the file file " + PathToIdentificationPlainTextFile + ".";
                            _monitor.ExceptionThrown(io, msg);
                            return (false, msg);
                        }
                        catch (Exception e)
                        {
                            var msg = "Error orccured while reading the file file " + PathToIdentificationPlainTextFile + ".";
                            _monitor.ExceptionThrown(e, msg);
                            return (false, msg);
                        }
                    }
                    else
                    {
                        return (false, "There is no ConnectorIdentification.json file.");
                    }
                }
                else
                {
                    // Guid.Empty means no Guid is registered; a real Guid yields an identity with
                    // only ConnectorUid, so UidProxy works but LicentieNummer does not.
                    if (Bootstrap.Instance.UidProxyFromRegistry != Guid.Empty)
                    {
                        Identification = new JObject();
                        Identification.Add("ConnectorUid", Bootstrap.Instance.UidProxyFromRegistry);
                        return (true, string.Empty);
                    }
                    else
                    {
                        return (false, "No identification exists");
                    }
                }
            }
            else
            {
                return (true, string.Empty);
            }
        }

        private string PathToIdentificationPlainTextFile
        {
            get
            {
                // The path is computed only for standalone terminal-server hosts; elsewhere the
                // field stays null and this condition is checked again on each access.
                if (_pathToIdentificationPlainTextFile == null && Bootstrap.Instance.IsStandAlone && Bootstrap.Instance.IsTerminalServerHosted)
                {
                    string localApplicationData = Bootstrap.Instance.Registry.ServerAdminsPath;
                    _pathToIdentificationPlainTextFile = Path.Combine(localApplicationData, "ConnectorIdentification.json");

                }
                return _pathToIdentificationPlainTextFile;
            }
        }
    }
}
