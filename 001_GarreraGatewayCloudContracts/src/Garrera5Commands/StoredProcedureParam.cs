/*
 * Enums describing stored procedure parameters: their role, where their value comes from, which
 * database a call targets, and where a vrije rubriek group id is read. Aliases reuse earlier
 * values; for example, RecordIdLag1 and Root are both 1 in ParameterSource.
 */
using System;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    public enum ParameterRole
    {
        SqlParameter,
        Skip,
        Take,
        FieldSelect,
        ColumnWidth,
        ColumnHeight,
        Input = SqlParameter,
        SelectFields = FieldSelect,
        StartAt = Skip,
        MaximumCount = Take,
        Skipper = Skip,
        Taker = Take
    }

    public enum ParameterSource
    {
        /// <summary>
        /// None is explicitly 0, so an unset ParameterSource reads as None.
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
        Garrera5UserRights,
        Garrera5Registry,
        RecordIdCustomField,
        ConstantDate,
        ConstantText,
        adoCommandDotParameters,
        RecordIdLag1 = Root,
        RecordIdLag2 = Level1,
        RecordIdLag3 = Level2,
        RecordIdLag4 = Level3,
        RecordIdLag5 = Parent,
        GebruikersRechten = Garrera5UserRights,
        fromPuertoSqlServerQueryObject = Query
    }


    /// <summary>
    /// Flags enum: Administratie | QSysteem gives 3, meaning both; None is 0.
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
        Parent,
        Direct = None,
        RecordIdLag1 = Root,
        RecordIdLag2 = Level1,
        RecordIdLag3 = Level2,
        RecordIdLag4 = Level3,
        RecordIdLag5 = Parent
    }
}
