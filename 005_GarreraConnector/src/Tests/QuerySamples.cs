/*
 * Builds two sample CallStoredProcedureCommand objects over tabartikel. Each one describes a SQL
 * FROM clause, the columns to return with the API field names they are published under, and
 * further options. SkipAndTakeQuery adds paging parameters, limits, base64 image columns and
 * VrijeRubrieken settings. ArtikelQuery instead adds conditional price columns and nested detail
 * levels whose parameters name columns of the parent row. Each call constructs a new command, so a
 * caller can change the returned object without affecting later calls.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;

namespace Garrera.Connector.Tests;

public static class QuerySamples
{
    public static CallStoredProcedureCommand SkipAndTakeQuery()
    {
        // RequestType.StandardRequest is set in the initializer; every other part of the command
        // is assigned afterwards.
        var cmd = new CallStoredProcedureCommand()
        {
            Request = RequestType.StandardRequest
        };

        // Joins tabartikel with several related tables, mostly by left outer join, so articles
        // without matching rows are still returned. It keeps only rows with artsoort = 2 and
        // orders by ArtGid, which gives skip-and-take pages a fixed row order. The embedded \r\n
        // only breaks lines in the SQL text.
        cmd.SQLQueryFromClause = "tabartikel key join tabOpbrengstgroep left outer join (tabVerkoopEenheid inner join tabArtikelEAN on ArtEanGid = VkeArtEanGid) on VkeArtGid = ArtGid and VkeIsVoorraadEenheid = 1 left outer join tabPrijsAfspraak on PraArtGid = ArtGid and PraCombisoort = 0 left outer join tabArtikelTeksten on ArtTekstArtGid = ArtGid and ArtTekstDocSoort = 90 left outer join tabCbsGoederenCodes on CbsGcGid = ArtCbsGcGid left outer join tabStaffelKop on StfKopGid = PraStfKopGid left outer join tabGarantieCode on GcGid = ArtGcGid \r\nwhere artsoort = 2\r\norder by ArtGid";
        // Each column pairs a database ColumnExpression with the ApiFieldName it is published
        // under. ArtAfbeeldingKlein and ArtAfbeeldingGroot are each listed twice: once as plain
        // values, and once with Type blob_base64 under a *_BESTANDSINHOUD field. The last column
        // uses BooleanExpression "ArtWebArtikel = 1" instead of a ColumnExpression.
        cmd.Columns = new List<QueryColumn>()
        {
            new()
            {
                // ColumnName is given only on this column in this sample; ArtGid is also the
                // record id column of the VrijeRubrieken settings below.
                ColumnExpression = "ArtGid", ApiFieldName = "ArtikelId", ColumnName = "ArtGid"
            },
            new()
            {
                ColumnExpression = "ArtCode", ApiFieldName = "ArtikelCode"
            },
            new()
            {
                ColumnExpression = "ArtOms", ApiFieldName = "ArtikelOmschrijving"
            },
            new()
            {
                ApiFieldName = "ART_AFBEELDINGKLEIN",
                ColumnExpression = "ArtAfbeeldingKlein"
            },
            new()
            {
                ApiFieldName = "ART_AFBEELDINGGROOT",
                ColumnExpression = "ArtAfbeeldingGroot"
            },
            new()
            {
                ApiFieldName = "ART_AFBEELDINGKLEIN_BESTANDSINHOUD",
                ColumnExpression = "ArtAfbeeldingKlein",
                Type = ColumnType.blob_base64
            },
            new()
            {
                ApiFieldName = "ART_AFBEELDINGGROOT_BESTANDSINHOUD",
                ColumnExpression = "ArtAfbeeldingGroot",
                Type = ColumnType.blob_base64
            },
            new()
            {
                ApiFieldName = "ART_WEBARTIKEL",
                BooleanExpression = "ArtWebArtikel = 1"
            }
        };

        // VrijeRubrieken results go under the API name "VrijeRubrieken", with table id "ART" and
        // record ids taken from ArtGid; group and subgroup are left null.
        cmd.VrijeRubriekenApiName = "VrijeRubrieken";
        cmd.VrijeRubriekenTableId = "ART";
        cmd.VrijeRubriekenRecordId = "ArtGid";
        cmd.VrijeRubriekenGroupId = null;
        cmd.VrijeRubriekenSubGroupId = null;

        // TakeLimit is 500 and DataLimit is 0x100000, which is 1,048,576.
        cmd.Limits = new SkipAndTakeDescriptor()
        {
            TakeLimit = 500,
            DataLimit = 0x100000
        };

        // Both paging values are passed as text with the Integer database type and come from the
        // query object; the Skipper role starts at "0".
        cmd.Parameters.Add(new ProxyStoredProcParam()
        {
            Name = "Skipper",
            SADbTypeAsText = "Integer",
            Source = ParameterSource.fromPuertoSqlServerQueryObject,
            Role = ParameterRole.Skipper,
            Value = "0"
        });

        // The Taker value "100" is below the TakeLimit of 500 set above.
        cmd.Parameters.Add(new ProxyStoredProcParam()
        {
            Name = "Taker",
            SADbTypeAsText = "Integer",
            Source = ParameterSource.fromPuertoSqlServerQueryObject,
            Role = ParameterRole.Taker,
            Value = "100"
        });

        return cmd;
    }

    /// <summary>
    /// Builds a command over the same joined tables and the same artsoort = 2 filter, but without
    /// ORDER BY. It returns article columns plus three detail levels that are queried for each
    /// article.
    /// </summary>
    public static CallStoredProcedureCommand ArtikelQuery()
    {
        var cmd = new CallStoredProcedureCommand()
        {
            Request = RequestType.StandardRequest
        };

        // Same joins as SkipAndTakeQuery, on a single line with no ORDER BY.
        cmd.SQLQueryFromClause = "tabartikel key join tabOpbrengstgroep left outer join (tabVerkoopEenheid inner join tabArtikelEAN on ArtEanGid = VkeArtEanGid) on VkeArtGid = ArtGid and VkeIsVoorraadEenheid = 1 left outer join tabPrijsAfspraak on PraArtGid = ArtGid and PraCombisoort = 0 left outer join tabArtikelTeksten on ArtTekstArtGid = ArtGid and ArtTekstDocSoort = 90 left outer join tabCbsGoederenCodes on CbsGcGid = ArtCbsGcGid left outer join tabStaffelKop on StfKopGid = PraStfKopGid left outer join tabGarantieCode on GcGid = ArtGcGid where artsoort = 2";
        // ART_VERKPRIJSISINCL turns the ArtVerkprijsIsIncl flag into the string 'true' or 'false'.
        // The two price fields both read ArtVerkprijs with opposite When conditions: a row with
        // ArtVerkprijsIsIncl = 0 fills ART_VERKOOPPRIJSEXCLBTW, and a row with 1 fills
        // ART_VERKOOPPRIJSINCLBTW.
        cmd.Columns = new List<QueryColumn>()
        {
            new()
            {
                // ColumnName is set on ArtGid, the column that the detail levels below name in
                // FeedFromParent.
                ColumnExpression = "ArtGid", ApiFieldName = "ArtikelId", ColumnName = "ArtGid"
            },
            new()
            {
                ColumnExpression = "ArtCode", ApiFieldName = "ArtikelCode"
            },
            new()
            {
                ColumnExpression = "ArtOms", ApiFieldName = "ArtikelOmschrijving"
            },
            new()
            {
                ApiFieldName = "ART_VERKPRIJSISINCL",
                ColumnExpression = "if ArtVerkprijsIsIncl = 1 then 'true' else 'false' end if"
            },
            new()
            {
                ApiFieldName = "ART_VERKOOPPRIJSEXCLBTW",
                ColumnExpression = "ArtVerkprijs",
                When = "ArtVerkprijsIsIncl = 0"
            },
            new()
            {
                ApiFieldName = "ART_VERKOOPPRIJSINCLBTW",
                ColumnExpression = "ArtVerkprijs",
                When = "ArtVerkprijsIsIncl = 1"
            }
        };

        // Each detail level has its own FROM clause with a named placeholder such as :ArtGid, plus
        // a LevelName, a StoredProcNameExpanded, and its own columns and parameters. Levels can
        // nest, as the inkoop level does.
        cmd.Details = new List<NestedCallGroup>()
        {
            new()
            {
                // Keeps only texts of the current article with ArtTekstDocSoort = 50 and a
                // non-empty ArtTekst.
                SQLQueryFromClause = "tabArtikelTeksten WHERE ArtTekstArtGid = :ArtGid AND ArtTekstDocSoort = 50 AND ArtTekst <> ''",
                LevelName = "Omschrijvingen",
                StoredProcNameExpanded = "ArtikelOmsPerTaal",
                Columns = new()
                {
                    new()
                    {
                        // ArtTaalGid is marked Publish = false, while the last column's subquery
                        // adds the matching TaalCode from tabTaal.
                        ColumnExpression = "ArtTekstGid", ApiFieldName = "ArtikelOmschrijvingId"
                    },
                    new()
                    {
                        ColumnExpression = "ArtTekstArtGid", ApiFieldName = "ArtikelId"
                    },
                    new()
                    {
                        ColumnExpression = "ArtTaalGid", ApiFieldName = "ArtikelTaalId", Publish=false
                    },
                    new()
                    {
                        ColumnExpression = "ArtTekst", ApiFieldName = "ArtTekst"
                    },
                    new()
                    {
                        ColumnExpression = "ArtTekstDocSoort", ApiFieldName = "ArtTekstDocSoort"
                    },
                    new()
                    {
                        ColumnExpression = "(select TaalCode from tabTaal where TaalGid = ArtTaalGid)", ApiFieldName = "Taalcode"
                    }                    
                },
                Parameters = new()
                {
                    new()
                    {
                        // FeedFromParent names the parent column ArtGid, the same name as the
                        // :ArtGid placeholder in this level's FROM clause.
                        Name = "ArtGid", SADbTypeAsText = "Integer", FeedFromParent = "ArtGid", Source = ParameterSource.adoCommandDotParameters
                    }
                }
            },
            new()
            {
                SQLQueryFromClause = "tabArtikelEan where ArtEanArtGid = :ArtGid",
                Columns  = new()
                {
                    new()
                    {
                        // Lists the EAN rows of the current article, selected by ArtEanArtGid,
                        // including ArtEanIsDefault.
                        ColumnExpression = "ArtEanArtGid", ApiFieldName = "ArtEanArtGid"
                    },
                    new()
                    {
                        ColumnExpression = "ArtEanIsDefault", ApiFieldName = "ArtEanIsDefault"
                    },
                    new()
                    {
                        ColumnExpression = "ArtEanGid", ApiFieldName = "ArtEanGid"
                    },
                    new()
                    {
                        ColumnExpression = "ArtEanCode", ApiFieldName = "ArtEanCode"
                    }
                },
                LevelName = "EanCodes",
                StoredProcNameExpanded = "ArtikelEancodes",
                Parameters = new()
                {
                    new()
                    {
                        // Same ArtGid feed as the Omschrijvingen level.
                        Name = "ArtGid", SADbTypeAsText = "Integer", FeedFromParent = "ArtGid", Source = ParameterSource.adoCommandDotParameters
                    }
                }
            },
            new()
            {
                SQLQueryFromClause = "tabArtikelLeverancier inner join tabNawFile on NawFilNawGid = ArtLevNawGid where ArtLevArtGid = :ArtGid order by ArtLevIsDefault desc, NawFilNummer",
                LevelName = "inkoop",
                StoredProcNameExpanded = "ArtikelInkoop",
                Columns = new()
                {
                    new()
                    {
                        // ArtLevGid carries a ColumnName because the nested leverancier level
                        // names it in FeedFromParent. Rows come back with ArtLevIsDefault
                        // descending first, then by NawFilNummer.
                        ColumnExpression = "ArtLevGid", ApiFieldName = "ArtLevGid", ColumnName = "ArtLevGid"
                    },
                    new()
                    {
                        ColumnExpression = "ArtLevIsDefault", ApiFieldName = "ArtLevIsDefault"
                    },
                    new()
                    {
                        ColumnExpression = "ArtLevNawGid", ApiFieldName = "ArtLevNawGid"
                    },
                    new()
                    {
                        ColumnExpression = "NawFilNummer", ApiFieldName = "NawFilNummer"
                    }
                },
                Parameters = new()
                {
                    new()
                    {
                        // Also fed from the article's ArtGid, like the two sibling levels.
                        Name = "ArtGid", SADbTypeAsText = "Integer", FeedFromParent = "ArtGid", Source = ParameterSource.adoCommandDotParameters
                    }
                },
                Details = new()
                {
                    new()
                    {
                        // Third level, queried per inkoop row, with rows ordered by
                        // AldIsDefaultInkoopEenheidBijLev descending and then by AldInkoopEenheid.
                        SQLQueryFromClause = "tabArtikelLeverancierDetail where   AldArtLevGid = :ArtLevGid order by AldIsDefaultInkoopEenheidBijLev desc, AldInkoopEenheid",
                        LevelName = "leverancier",
                        StoredProcNameExpanded = "ArtikelLeverancier",
                        Columns = new()
                        {
                            new()
                            {
                                ColumnExpression = "AldArtCodeBijLeverancier", ApiFieldName = "AldArtCodeBijLeverancier"
                            },
                            new()
                            {
                                ColumnExpression = "AldInkoopEenheid", ApiFieldName = "AldInkoopEenheid"
                            },
                            new()
                            {
                                ColumnExpression = "AldInkoopEenheidBijLeverancier", ApiFieldName = "AldInkoopEenheidBijLeverancier"
                            },
                            new()
                            {
                                ColumnExpression = "AldInkoopPrijs", ApiFieldName = "AldInkoopPrijs"
                            }
                        },
                        Parameters = new()
                        {
                            new()
                            {
                                // Fed from ArtLevGid of the enclosing inkoop row rather than from
                                // the article, which is why this level sits under inkoop instead
                                // of beside it.
                                Name = "ArtLevGid", SADbTypeAsText = "Integer", FeedFromParent = "ArtLevGid", Source = ParameterSource.adoCommandDotParameters
                            }
                        }
                    }
                }
            }
        };

        return cmd;
    }
}
