/*
 * Common base type for the verb option classes parsed from the command line.
 */
using CommandLine;

#nullable enable

namespace Garrera.Connector.CommandLine;
internal class BaseVerb
{
}
