/*
 * Builds two sample CallStoredProcedureCommand objects for tests. Each one describes a query as a
 * FROM clause plus a list of columns that map SQL expressions to API field names. SkipAndTakeQuery
 * returns a flat query with paging: a skip parameter, a take parameter and limits. ArtikelQuery
 * returns a query with nested Details levels, and each child level's FROM clause holds a named
 * placeholder that a parameter fills from a column of its parent level. Every call builds a new
 * object graph, so a test can change one result without affecting another.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;

namespace Garrera.Connector.Service.Tests
{
    public static class QuerySamples
    {
        /// <summary>
        /// Flat article query with paging. The FROM clause carries its own where and order by,
        /// split onto separate lines with CRLF. The order by ArtGid gives the rows a fixed order,
        /// which skip-and-take paging needs so that successive pages don't overlap.
        /// </summary>
        public static CallStoredProcedureCommand SkipAndTakeQuery()
        {
            // SQLQueryFromClause starts at the table list with no SELECT keyword, and the selected
            // expressions are given separately in Columns. The filter artsoort = 2 is already
            // inside the clause.
            return new CallStoredProcedureCommand
            {
                Request = RequestType.Query,
                SQLQueryFromClause = "tabartikel key join tabOpbrengstgroep left outer join (tabVerkoopEenheid inner join tabArtikelEAN on ArtEanGid = VkeArtEanGid) on VkeArtGid = ArtGid and VkeIsVoorraadEenheid = 1 left outer join tabPrijsAfspraak on PraArtGid = ArtGid and PraCombisoort = 0 left outer join tabArtikelTeksten on ArtTekstArtGid = ArtGid and ArtTekstDocSoort = 90 left outer join tabCbsGoederenCodes on CbsGcGid = ArtCbsGcGid left outer join tabStaffelKop on StfKopGid = PraStfKopGid left outer join tabGarantieCode on GcGid = ArtGcGid \r\nwhere artsoort = 2\r\norder by ArtGid",
                Columns = new System.Collections.Generic.List<QueryColumn>
                {
                    new QueryColumn
                    {
                         // Only this key column also sets ColumnName, and VrijeRubriekenRecordId
                         // further down names the same ArtGid. ArtAfbeeldingKlein and
                         // ArtAfbeeldingGroot each appear twice below: once plain, and once under
                         // a _BESTANDSINHOUD field name with Type BeeldBlob. The same expression
                         // is therefore published under two API fields that differ only in column
                         // type. The ART_WEBARTIKEL entry has no ColumnExpression and uses a
                         // BooleanExpression instead.
                         ColumnExpression = "ArtGid",
                         ApiFieldName = "ArtikelId",
                         ColumnName = "ArtGid"
                    },
                    new QueryColumn
                    {
                         ColumnExpression = "ArtCode",
                         ApiFieldName = "ArtikelCode"
                    },
                    new QueryColumn
                    {
                        ColumnExpression = "ArtOms",
                        ApiFieldName = "ArtikelOmschrijving"
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_AFBEELDINGKLEIN",
                        ColumnExpression = "ArtAfbeeldingKlein"
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_AFBEELDINGGROOT",
                        ColumnExpression = "ArtAfbeeldingGroot"
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_AFBEELDINGKLEIN_BESTANDSINHOUD",
                        ColumnExpression = "ArtAfbeeldingKlein",
                        Type = ColumnType.BeeldBlob
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_AFBEELDINGGROOT_BESTANDSINHOUD",
                        ColumnExpression = "ArtAfbeeldingGroot",
                        Type = ColumnType.BeeldBlob
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_WEBARTIKEL",
                        BooleanExpression = "ArtWebArtikel = 1"
                    },
                },
                VrijeRubriekenApiName = "VrijeRubrieken",
                VrijeRubriekenTableId = "ART",
                VrijeRubriekenRecordId = "ArtGid",
                VrijeRubriekenGroupId = null,
                VrijeRubriekenSubGroupId = null,
                Limits = new SkipAndTakeDescriptor
                {
                    TakeLimit = 500,
                    DataLimit = 1048576
                },
                Parameters =
                {
                    new ProxyStoredProcParam
                    {
                        // Parameters is filled by a collection initializer without new, which
                        // calls Add on the list the command already holds.
                        // CallStoredProcedureCommand must therefore create that list itself, or
                        // this line throws a NullReferenceException. Skipper and Taker have Source
                        // SqlQuery and are tagged with the Skip and Take roles. Their values are
                        // strings: offset 0 and a page of 100, which is below the TakeLimit of 500
                        // set in Limits.
                        Name = "Skipper",
                        SADbTypeAsText = "Integer",
                        Source = ParameterSource.SqlQuery,
                        Role = ParameterRole.Skip,
                        Value = "0",
                    },
                    new ProxyStoredProcParam
                    {
                        Name = "Taker",
                        SADbTypeAsText = "Integer",
                        Source = ParameterSource.SqlQuery,
                        Role = ParameterRole.Take,
                        Value = "100",
                    }
                },
            };
        }

        /// <summary>
        /// Article query without paging whose result is a tree. Each article row carries three
        /// detail levels (Omschrijvingen, EanCodes, inkoop), and inkoop carries a further
        /// leverancier level. It uses the same joins as SkipAndTakeQuery, but the where sits on the
        /// same line and there is no order by.
        /// </summary>
        public static CallStoredProcedureCommand ArtikelQuery()
        {
            // No Limits and no top-level Parameters are set, so this command supplies no skip or
            // take values of its own.
            return new CallStoredProcedureCommand
            {
                Request = RequestType.Query,
                SQLQueryFromClause = "tabartikel key join tabOpbrengstgroep left outer join (tabVerkoopEenheid inner join tabArtikelEAN on ArtEanGid = VkeArtEanGid) on VkeArtGid = ArtGid and VkeIsVoorraadEenheid = 1 left outer join tabPrijsAfspraak on PraArtGid = ArtGid and PraCombisoort = 0 left outer join tabArtikelTeksten on ArtTekstArtGid = ArtGid and ArtTekstDocSoort = 90 left outer join tabCbsGoederenCodes on CbsGcGid = ArtCbsGcGid left outer join tabStaffelKop on StfKopGid = PraStfKopGid left outer join tabGarantieCode on GcGid = ArtGcGid where artsoort = 2",
                Columns = new System.Collections.Generic.List<QueryColumn>
                {
                    new QueryColumn
                    {
                         // ArtGid again sets ColumnName, and the child levels below feed their
                         // :ArtGid placeholder from this column. ART_VERKPRIJSISINCL turns the
                         // flag into the strings 'true' or 'false' in SQL. The two price fields
                         // share the expression ArtVerkprijs but carry complementary When
                         // conditions on ArtVerkprijsIsIncl. A row with the flag at 1 meets only
                         // the INCL field's condition, and a row at 0 meets only the EXCL field's
                         // condition.
                         ColumnExpression = "ArtGid",
                         ApiFieldName = "ArtikelId",
                         ColumnName = "ArtGid"
                    },
                    new QueryColumn
                    {
                         ColumnExpression = "ArtCode",
                         ApiFieldName = "ArtikelCode"
                    },
                    new QueryColumn
                    {
                        ColumnExpression = "ArtOms",
                        ApiFieldName = "ArtikelOmschrijving"
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_VERKPRIJSISINCL",
                        ColumnExpression = "if ArtVerkprijsIsIncl = 1 then 'true' else 'false' end if"
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_VERKOOPPRIJSEXCLBTW",
                        ColumnExpression = "ArtVerkprijs",
                        When = "ArtVerkprijsIsIncl = 0"
                    },
                    new QueryColumn
                    {
                        ApiFieldName = "ART_VERKOOPPRIJSINCLBTW",
                        ColumnExpression = "ArtVerkprijs",
                        When = "ArtVerkprijsIsIncl = 1"
                    },
                },
                Details = new System.Collections.Generic.List<NestedCallGroup>
                {
                    new NestedCallGroup
                    {
                        // The :ArtGid placeholder is bound by this level's ArtGid parameter. This
                        // level filters on ArtTekstDocSoort 50, while the parent FROM clause joins
                        // the same table on 90. ArtTekst <> '' leaves out rows with an empty text.
                        SQLQueryFromClause = "tabArtikelTeksten WHERE ArtTekstArtGid = :ArtGid AND ArtTekstDocSoort = 50 AND ArtTekst <> ''",
                        LevelName = "Omschrijvingen",
                        StoredProcNameExpanded = "ArtikelOmsPerTaal",
                        Columns = new System.Collections.Generic.List<QueryColumn>
                        {
                            new QueryColumn
                            {
                                // ArtTaalGid is marked Publish = false, the only column in this
                                // file with that setting. The Taalcode column gets the language
                                // code through a correlated subquery on ArtTaalGid, so each text
                                // row carries its code without an extra join in the FROM clause.
                                ColumnExpression = "ArtTekstGid",
                                ApiFieldName = "ArtikelOmschrijvingId"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtTekstArtGid",
                                ApiFieldName = "ArtikelId"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtTaalGid",
                                ApiFieldName = "ArtikelTaalId",
                                Publish = false
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtTekst",
                                ApiFieldName = "ArtTekst",
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtTekstDocSoort",
                                ApiFieldName = "ArtTekstDocSoort",
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "(select TaalCode from tabTaal where TaalGid = ArtTaalGid)",
                                ApiFieldName = "Taalcode",
                            }
                        },
                        Parameters = new System.Collections.Generic.List<ProxyStoredProcParam>
                        {
                            new ProxyStoredProcParam
                            {
                                // The Name matches the :ArtGid placeholder in this level's FROM
                                // clause, and FeedFromParent names the parent's ArtGid column.
                                // With Source ParentColumn, no Value is set, unlike the SqlQuery
                                // parameters of the paging sample.
                                Name = "ArtGid",
                                SADbTypeAsText = "Integer",
                                FeedFromParent = "ArtGid",
                                Source = ParameterSource.ParentColumn
                            }
                        }
                    },
                    new NestedCallGroup
                    {
                        SQLQueryFromClause = "tabArtikelEan where ArtEanArtGid = :ArtGid",
                        LevelName = "EanCodes",
                        StoredProcNameExpanded = "ArtikelEancodes",
                        Columns = new System.Collections.Generic.List<QueryColumn>
                        {
                            new QueryColumn
                            {
                                // This level returns every EAN row of the article. That is not
                                // limited to the single EAN joined in the parent clause through
                                // tabVerkoopEenheid, where VkeIsVoorraadEenheid = 1.
                                ColumnExpression = "ArtEanArtGid",
                                ApiFieldName = "ArtEanArtGid"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtEanIsDefault",
                                ApiFieldName = "ArtEanIsDefault"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtEanGid",
                                ApiFieldName = "ArtEanGid"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtEanCode",
                                ApiFieldName = "ArtEanCode"
                            }
                        },
                        Parameters = new System.Collections.Generic.List<ProxyStoredProcParam>
                        {
                            new ProxyStoredProcParam
                            {
                                // Same binding as the Omschrijvingen level: the ArtGid parameter
                                // is fed from the parent's ArtGid column.
                                Name = "ArtGid",
                                SADbTypeAsText = "Integer",
                                FeedFromParent = "ArtGid",
                                Source = ParameterSource.ParentColumn
                            }
                        }
                    },
                    new NestedCallGroup
                    {
                        SQLQueryFromClause = "tabArtikelLeverancier inner join tabNawFile on NawFilNawGid = ArtLevNawGid where ArtLevArtGid = :ArtGid order by ArtLevIsDefault desc, NawFilNummer",
                        LevelName = "inkoop",
                        StoredProcNameExpanded = "ArtikelInkoop",
                        Columns = new System.Collections.Generic.List<QueryColumn>
                        {
                            new QueryColumn
                            {
                                // ArtLevGid is the only column of this level with ColumnName set,
                                // and it is the column the nested leverancier level feeds from,
                                // just as ArtGid is at the top level. Rows come with the default
                                // supplier first (ArtLevIsDefault desc), then in NawFilNummer
                                // order.
                                ColumnExpression = "ArtLevGid",
                                ApiFieldName = "ArtLevGid",
                                ColumnName = "ArtLevGid"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtLevIsDefault",
                                ApiFieldName = "ArtLevIsDefault"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "ArtLevNawGid",
                                ApiFieldName = "ArtLevNawGid"
                            },
                            new QueryColumn
                            {
                                ColumnExpression = "NawFilNummer",
                                ApiFieldName = "NawFilNummer"
                            },
                        },
                        Parameters = new System.Collections.Generic.List<ProxyStoredProcParam>
                        {
                            new ProxyStoredProcParam
                            {
                                Name = "ArtGid",
                                SADbTypeAsText = "Integer",
                                FeedFromParent = "ArtGid",
                                Source = ParameterSource.ParentColumn
                            }
                        },
                        Details = new System.Collections.Generic.List<NestedCallGroup>
                        {
                            new NestedCallGroup
                            {
                                // Third level of the tree (article, then inkoop, then
                                // leverancier). Its placeholder is :ArtLevGid rather than :ArtGid,
                                // so it depends on the inkoop row and not on the article row. Rows
                                // are ordered with the supplier's default purchase unit first.
                                SQLQueryFromClause = "tabArtikelLeverancierDetail where   AldArtLevGid = :ArtLevGid order by AldIsDefaultInkoopEenheidBijLev desc, AldInkoopEenheid",
                                LevelName = "leverancier",
                                StoredProcNameExpanded = "ArtikelLeverancier",
                                Columns = new System.Collections.Generic.List<QueryColumn>
                                {
                                    new QueryColumn
                                    {
                                        ColumnExpression = "AldArtCodeBijLeverancier",
                                        ApiFieldName = "AldArtCodeBijLeverancier"
                                    },
                                    new QueryColumn
                                    {
                                        ColumnExpression = "AldInkoopEenheid",
                                        ApiFieldName = "AldInkoopEenheid"
                                    },
                                    new QueryColumn
                                    {
                                        ColumnExpression = "AldInkoopEenheidBijLeverancier",
                                        ApiFieldName = "AldInkoopEenheidBijLeverancier"
                                    },
                                    new QueryColumn
                                    {
                                        ColumnExpression = "AldInkoopPrijs",
                                        ApiFieldName = "AldInkoopPrijs"
                                    },
                                },
                                Parameters = new System.Collections.Generic.List<ProxyStoredProcParam>
                                {
                                    new ProxyStoredProcParam
                                    {
                                        // FeedFromParent here names ArtLevGid, a column of the
                                        // immediate parent level inkoop, not of the top article
                                        // level.
                                        Name = "ArtLevGid",
                                        SADbTypeAsText = "Integer",
                                        FeedFromParent = "ArtLevGid",
                                        Source = ParameterSource.ParentColumn
                                    }
                                }
                            }
                        }
                    },
                },
            };
        }
    }
}
