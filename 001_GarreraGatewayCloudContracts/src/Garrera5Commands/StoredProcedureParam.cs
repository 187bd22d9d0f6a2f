using System;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    public enum ParameterRole
    {
        SqlParameter,
        Skip,
        Take,
        FieldSelect
    }

    public enum ParameterSource
    {
        /// <summary>
        /// None is explicitly zero, the default value.
        /// </summary>
        None = 0,
        Root,
        Level1,
        Level2,
        Level3,
        Parent,
        Query,
        Route,
        Header,
        Garrera5UserRights
    }


    /// <summary>
    /// Values combine as flags, so 3 means both Administratie and QSysteem.
    /// </summary>
    [Flags]
    public enum TargetDatabase
    {
        None = 0,
        Administratie = 1,
        QSysteem = 2
    }

    public enum VrijeRubriekGroupSource
    {
        None,
        Root,
        Level1,
        Level2,
        Level3,
        Parent
    }
}
