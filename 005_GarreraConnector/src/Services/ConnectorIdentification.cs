/*
 * Loads and stores the connector's identity, a JSON object held in IdentificationAsJson.
 * ReadIdentification first tries an RS256-signed JWT under the user's local application data
 * folder, but only after LoadPublicKey has supplied the verification key. If that gives no
 * identity, a standalone, terminal-server-hosted install falls back to an unsigned JSON file in
 * the ERP database folder. Once an identity is loaded it is kept, and later reads return success
 * without touching either file. The LicentieNummer and UidProxy properties read and write fields
 * of that JSON object, so their setters need an identity to be loaded or assigned first.
 */
using System;
using System.IO;
using System.Linq;
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Exceptions;
using Garrera.Connector.Context;
using Garrera.Gateway.CloudContracts.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Garrera.Connector.Services
{
    /// <summary>
    /// Each read failure is logged and also returned as a message in the tuple; only the exception
    /// types caught below are handled here, and others reach the caller.
    /// </summary>
    internal class ConnectorIdentification : IConnectorIdentification
    {
        private readonly ILogger<ConnectorContext> _logger;
        private readonly IHostContext _hostContext;
        private readonly IGarreraErpContext _garreraErpContext;

        public ConnectorIdentification(IHostContext hostContext, IGarreraErpContext garreraErpContext, ILogger<ConnectorContext> logger)
        {
            _hostContext = hostContext;
            _garreraErpContext = garreraErpContext;
            _logger = logger;
        }

        private System.Security.Cryptography.RSA _publicKey = null;
        /// <summary>
        /// Until this is called, _publicKey stays null and ReadIdentification skips the JWT file
        /// entirely.
        /// </summary>
        public void LoadPublicKey(string rsaKeyInXml)
        {
            _publicKey = System.Security.Cryptography.RSA.Create();
            _publicKey.FromXmlString(rsaKeyInXml);
        }

        /// <summary>
        /// Stays null until ReadIdentification succeeds or a caller assigns it; ReadIdentification
        /// treats a non-null value as an identity already loaded.
        /// </summary>
        public JObject IdentificationAsJson
        {
            get;
            set;
        }

        public LicentieNummer LicentieNummer
        {
            get
            {
                // Throws if no identity is loaded or the "LicentieNummer" field is missing,
                // because there is no null check here as there is in UidProxy.
                return new LicentieNummer((IdentificationAsJson["LicentieNummer"].ToString()));
            }
            set
            {
                IdentificationAsJson["LicentieNummer"] = value.ToString();
            }
        }

        public Guid UidProxy
        {
            get
            {
                // Without an identity this returns Guid.Empty instead of throwing; a present but
                // badly formatted "ConnectorUid" still makes Guid.Parse throw FormatException.
                if (IdentificationAsJson == null)
                {
                    return Guid.Empty;
                }
                return Guid.Parse(IdentificationAsJson["ConnectorUid"].ToString());
            }
            set
            {
                // The "D" format writes the hyphenated 36-character form, which Guid.Parse in the
                // getter reads back.
                IdentificationAsJson["ConnectorUid"] = value.ToString("D");
            }
        }

        private string _pathToIdentificationJwtFile;
        public string PathToIdentificationJwtFile
        {
            get
            {
                // Worked out on first access and cached: LocalApplicationData, then
                // "GarreraSoftware", then "ConnectorIdentification.dat".
                if (_pathToIdentificationJwtFile == null)
                {
                    var userBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    _pathToIdentificationJwtFile = Path.Combine(userBase, "GarreraSoftware", "ConnectorIdentification.dat");
                }

                return _pathToIdentificationJwtFile;
            }
        }

        /// <summary>
        /// Creates the GarreraSoftware folder if needed and overwrites any existing file; only a
        /// permission error is caught and logged, other IO errors reach the caller.
        /// </summary>
        public void WriteIdentificationJwt(string identificationJwt)
        {
            try
            {
                var dir = Path.GetDirectoryName(PathToIdentificationJwtFile);
                if(!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(PathToIdentificationJwtFile, identificationJwt);
            }
            catch (UnauthorizedAccessException)
            {
                _logger.LogError($"Not enough permissions to write to the file: {PathToIdentificationJwtFile}");
            }
        }

        private string _pathToIdentificationPlainTextFile;
        private string PathToIdentificationPlainTextFile
        {
            get 
            {
                // Only cached once both conditions hold; otherwise it returns null, and the
                // conditions are checked again on the next access.
                if (_pathToIdentificationPlainTextFile == null && _garreraErpContext.IsStandaloneByRegistry && _hostContext.IsTerminalServerHosted)
                {
                    var erpPath= _garreraErpContext.GarreraErpDatabasePath;
                    _pathToIdentificationPlainTextFile = Path.Combine(erpPath, "ConnectorIdentification.json");
                }

                return _pathToIdentificationPlainTextFile;
            }
        }

		[Obsolete("This version of writing should be removed in next versions.. We want Bocas to pass the contents of the identification file.")]
        public void WriteIdentificationPlainText()
        {
	        WriteIdentificationPlainText(IdentificationAsJson.ToString());
        }

		public void WriteIdentificationPlainText(string identificationJson)
        {
	        try
	        {
		        // When the install is not standalone or not terminal-server hosted the path is
		        // null, and nothing is written.
		        if (! string.IsNullOrEmpty(PathToIdentificationPlainTextFile))
		        {
			        File.WriteAllText(PathToIdentificationPlainTextFile, identificationJson);
		        }
			}
	        catch (UnauthorizedAccessException)
	        {
		        _logger.LogError($"Not enough permissions to write to the file: {PathToIdentificationPlainTextFile}");
	        }
        }

        /// <summary>
        /// Returns (true, empty message) on success, or false with a message that can be shown to
        /// the caller.
        /// </summary>
        public (bool foundAndValid, string errorMessage) ReadIdentification()
        {
            if(IdentificationAsJson == null)
            {
                // No public key, no file, or an empty file all skip the JWT path and go on to the
                // plain-text fallback below.
                if (_publicKey != null && File.Exists(PathToIdentificationJwtFile))
                {
                    string jwt;
                    try
                    {
                        jwt = File.ReadAllText(PathToIdentificationJwtFile);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        var error = $"Error occured while reading the file {PathToIdentificationJwtFile}.";
                        _logger.LogError(ex, error);
                        return (false, error);
                    }
                    if (!string.IsNullOrEmpty(jwt))
                    {
                        try
                        {
                            // The signature is checked with the loaded RSA public key; the decoded
                            // payload is parsed as JSON and becomes the identity.
                            var json = new JwtBuilder()
                                 .WithAlgorithm(new RS256Algorithm(_publicKey))
                                 .MustVerifySignature()
                                 .Decode(jwt);

                            IdentificationAsJson = JObject.Parse(json);

                            return (true, string.Empty);
                        }
                        catch (TokenExpiredException)
                        {
                            _logger.LogWarning($"The token in file {PathToIdentificationJwtFile} was expired. This connector will have a new identity in Garrera Connector Cloud.");
                            return (false, $"The ConnectorIdentification.dat file was expired");
                        }
                        catch (SignatureVerificationException ex)
                        {
                            // The library reports a not-yet-valid token through this exception
                            // type, so only this exact message sets it apart from a bad signature
                            // and points to a wrong system clock.
                            if (ex.Message.Equals("Token is not yet valid."))
                            {
                                _logger.LogError($"The jwt in file {PathToIdentificationJwtFile} is not valid yet. Does the Garrera Connector machine have the correct date/time configured?");
                                return (false, $"The JWT was not valid yet. Does the Garrera Connector machine have the correct date/time configured?");
                            }
                            else
                            {
                                _logger.LogError($"The signature of the jwt in file {PathToIdentificationJwtFile} is not valid.");
                                return (false, $"The ConnectorIdentification.dat file was corrupt");
                            }
                        }
                        catch(InvalidTokenPartsException)
                        {
                            // A JWT has three dot-separated parts, and this exception signals that
                            // the file content does not.
                            _logger.LogError($"The token from {PathToIdentificationJwtFile} is invalid. It does not container 3 sections seperated by dots. The contents of the file was: {jwt}");
                            return (false, $"The ConnectorIdentification.dat file was corrupt");
                        }
                    }
                }

                // The plain-text fallback is used only in the same standalone, terminal-server
                // case that makes PathToIdentificationPlainTextFile non-null.
                if(_garreraErpContext.IsStandaloneByRegistry && _hostContext.IsTerminalServerHosted)
                {
	                // Reached when the ERP context gives an empty database path.
	                if (string.IsNullOrEmpty(PathToIdentificationPlainTextFile))
	                {
		                var error = $"The {PathToIdentificationPlainTextFile} is null, this path is only available on connectors running on terminalservers and garrera standalone versions.";
						_logger.LogWarning(error);
		                return (false, error);
	                }

					if (File.Exists(PathToIdentificationPlainTextFile))
                    {
                        string contents = null;
                        try
                        {
                            contents = File.ReadAllText(PathToIdentificationPlainTextFile);
                            // A JSON parse error is also caught, by the general handler below, and
                            // reported as a read failure.
                            IdentificationAsJson = JObject.Parse(contents);
                            return (true, string.Empty);
                        }
                        catch(IOException ex)
                        {
                            var error = $"Error orccured while reading the file file {PathToIdentificationPlainTextFile}.";
                            _logger.LogError(ex, error);
                            return (false, error);
                        }
						catch(Exception ex)
                        {
                            var error = $"Error orccured while reading the file file {PathToIdentificationPlainTextFile}.";
                            _logger.LogError(ex, error);
                            return (false, error);
                        }
                    }
                    else
                    {
                        return (false, "There is no ConnectorIdentification.json file.");
                    }
                }

                // Returned when there is no identity from the JWT file and the plain-text fallback
                // does not apply.
                return (false, "No identification exists");
            }
            else
            {
                // An identity loaded earlier is reused without checking it again, so a token that
                // expired later still counts as valid here.
                return (true, string.Empty);
            }
        }
    }
}
