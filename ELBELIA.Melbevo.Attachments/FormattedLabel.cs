/*
 * Fills placeholder fields in a ZPL label template with data for one plot position and returns the
 * result as a new ThermalLabel. FormatLabel runs three regex passes over the template, and each
 * pass hands its matches to ReplaceMatchingText. One working string is threaded through all three
 * passes. ReplaceMatchingText splits each ^FD...^FS field into a prefix and a name, and the prefix
 * picks the data source: grain gage traits with units, identifiers, map names, the current date or
 * time, or named traits. Without a data consumer the template is copied through unfilled.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Printing;
using System.Text.RegularExpressions;
using ELBELIA.Alta.Plugins;

namespace ELBELIA.Melbevo.Attachments
{
    /// <summary>
    /// Label template whose placeholder fields FormatLabel fills per plot; FormatLabel never
    /// assigns RawZpl, so the same template can be formatted again for other plots.
    /// </summary>
    public class FormattedLabel: ThermalLabel
    {
        /// <summary>
        /// Source of trait and identifier values and of the map context; when null, FormatLabel
        /// skips all substitution and returns the raw template.
        /// </summary>
        private readonly IMapDataConsumer _dataConsumer;

        public FormattedLabel(IMapDataConsumer dataConsumer)
        {
            _dataConsumer = dataConsumer;
        }

        /// <summary>
        /// Takes the template ZPL through the base constructor; FormatLabel reads it back as
        /// RawZpl.
        /// </summary>
        public FormattedLabel(IMapDataConsumer dataConsumer, string rawZpl) : base(rawZpl)
        {
            _dataConsumer = dataConsumer;
        }

        #region Public Methods

        public async Task<ThermalLabel> FormatLabel(DataPosition dataPosition, IdentifierConfiguration identifiers)
        {
            if(_dataConsumer == null)
            {
                return new ThermalLabel(RawZpl);
            }
            // Working copy that each pass rewrites and hands on to the next, so the three passes
            // run in a fixed order.
            string formattedZpl = RawZpl;

            // Replace prefix_name fields with trait, identifier and label values
            Regex traitPattern = new Regex(@"\^FD(.*)_(.*)\^FS", RegexOptions.Compiled);
            // Matches come from RawZpl, not formattedZpl, so each pass sees the untouched
            // template. A field already rewritten by an earlier pass no longer contains its match
            // text, so a later pass leaves it as it is. Example: ^FDELBELIA_weight^FS gives prefix
            // ELBELIA and name weight.
            MatchCollection traitMatches = traitPattern.Matches(RawZpl);
            if (traitMatches.Count > 0)
            {
                formattedZpl = await ReplaceMatchingText(traitMatches, dataPosition, identifiers, "_", formattedZpl);
            }

            // Replace ID%O___ with identifier values
            Regex idPattern = new Regex(@"\^FD(.*)%O(.*)\^FS", RegexOptions.Compiled);
            // Example: ^FDID%Oid2^FS gives prefix ID and name id2, which ReplaceMatchingText turns
            // into dataPosition.Id2.
            MatchCollection idMatches = idPattern.Matches(RawZpl);
            if (idMatches.Count > 0)
            {
                formattedZpl = await ReplaceMatchingText(idMatches, dataPosition, identifiers, "%O", formattedZpl);
            }

            // Replace \^FD(0+)([1-3])\d?\^FS with identifier values 1 to 3
            Regex idOrdinalPattern = new Regex(@"\^FD(0+)([1-3])\d?\^FS", RegexOptions.Compiled);
            // Example: ^FD02^FS gives zeros 0 and digit 2; the empty separator makes the replaced
            // text 02, and the zero prefix maps it to id2. A third digit, as in ^FD021^FS, is
            // matched but is outside the replaced text, so the field becomes Id2 followed by 1.
            MatchCollection idOrdinalMatches = idOrdinalPattern.Matches(RawZpl);
            if (idOrdinalMatches.Count > 0)
            {
                formattedZpl = await ReplaceMatchingText(idOrdinalMatches, dataPosition, identifiers, string.Empty, formattedZpl);
            }

            return new ThermalLabel(formattedZpl);
        }

        #endregion Public Methods

        #region Private Methods and Data

        private async Task<string> ReplaceMatchingText(MatchCollection matches, DataPosition dataPosition, IdentifierConfiguration identifiers, string separator, string formattedZpl)
        {
            // Key for the plot at this range and row, used by the ELBELIA trait lookups.
            PlotKey plotKey = new PlotKey(dataPosition.Range, dataPosition.Row);
            // Each match rewrites every identical field in the working string at once, so
            // duplicate fields get one value and later duplicates find nothing left to replace.
            foreach (Match match in matches)
            {
                if (match.Groups.Count > 2)
                {
                    string prefix = match.Groups[1].Value;
                    string name = match.Groups[2].Value;

                    // Map 01, 02, 03 to identifiers id1, id2, id3
                    string prefixPattern = prefix;
                    string melbevoFieldName = name;
                    Regex zeroPattern = new Regex("0+", RegexOptions.Compiled);
                    // The zero test is not anchored, so a prefix holding a 0 anywhere is handled
                    // as ID; names 1 to 3 then become id1 to id3, and other names pass unchanged.
                    Match zeroPatternMatch = zeroPattern.Match(prefix);
                    if (zeroPatternMatch.Success)
                    {
                        prefixPattern = "ID";
                        melbevoFieldName = melbevoFieldName switch
                        {
                            "1" => "id1",
                            "2" => "id2",
                            "3" => "id3",
                            _ => melbevoFieldName,
                        };
                    }

                    string replacement = string.Empty;
                    // Prefix matching is case-insensitive, so "elbelia", "Id" and "tr" work the
                    // same as upper case.
                    switch (prefixPattern.ToUpper())
                    {
                        case "ELBELIA":
                            switch (melbevoFieldName.ToLower())
                            {
                                case "weight":
                                    // Each ELBELIA field appends the short display unit after the
                                    // formatted value; an unrecognised field name leaves the
                                    // replacement empty.
                                    replacement = await _dataConsumer.Extractor.GetTraitValue(new TraitDataKey("Weight", RepetitiveId.None, plotKey), GrainGageDataUnits.WeightDataSourceFormatter);
                                    replacement += DevicePropertyFormatter.ConvertToDisplayUnitsShort(GrainGageDataUnits.WeightDataSourceUnits);
                                    break;
                                case "moist":
                                    replacement = await _dataConsumer.Extractor.GetTraitValue(new TraitDataKey("Moisture", RepetitiveId.None, plotKey), GrainGageDataUnits.MoistureDataSourceFormatter);
                                    replacement += DevicePropertyFormatter.ConvertToDisplayUnitsShort(GrainGageDataUnits.MoistureDataSourceUnits);
                                    break;
                                case "testw":
                                    replacement = await _dataConsumer.Extractor.GetTraitValue(new TraitDataKey("TestWeight", RepetitiveId.None, plotKey), GrainGageDataUnits.TestWeightDataSourceFormatter);
                                    replacement += DevicePropertyFormatter.ConvertToDisplayUnitsShort(GrainGageDataUnits.TestWeightDataSourceUnits);
                                    break;
                            }
                            break;
                        case "ID":
                            string identifierName = melbevoFieldName;
                            // A name containing + loses every + and then any of the listed
                            // characters at its ends only, so +id1 becomes id1 and then matches
                            // the id1 case below.
                            if(identifierName.Contains("+"))
                            {
                                identifierName = identifierName.Replace("+", string.Empty);
                                identifierName = identifierName.Trim(new char[] { ' ', '/', '\\', '*', '$', '#', '@', '!', '*' });
                            }
                            identifierName = identifierName.ToLower();
                            switch (identifierName)
                            {
                                case "id1":
                                    replacement = dataPosition.Id1;
                                    break;
                                case "id2":
                                    replacement = dataPosition.Id2;
                                    break;
                                case "id3":
                                    replacement = dataPosition.Id3;
                                    break;
                                case "nameid1":
                                    replacement = identifiers.Id1DisplayName;
                                    break;
                                case "nameid2":
                                    replacement = identifiers.Id2DisplayName;
                                    break;
                                case "nameid3":
                                    replacement = identifiers.Id3DisplayName;
                                    break;
                                case "mapname":
                                    // Map and submap names fall back to empty when no map or
                                    // submap context is set.
                                    replacement = _dataConsumer.MapContext != null ? _dataConsumer.MapContext.Name : string.Empty;
                                    break;
                                case "submapname":
                                    replacement = _dataConsumer.MapContext != null && _dataConsumer.MapContext.SubMapContext != null ? _dataConsumer.MapContext.SubMapContext.Name : string.Empty;
                                    break;
                                default:
                                    // Any other name is looked up for this plot as an identifier
                                    // by its lowercased name, compared case-insensitively.
                                    replacement = await _dataConsumer.Extractor.GetIdentifierValue(new IdentifierDataKey(identifierName, new PlotKey(dataPosition.Range, dataPosition.Row)), StringFilterComparison.CaseInsensitive, "");
                                    break;
                            }
                            break;
                        case "LB":
                            switch (melbevoFieldName.ToLower())
                            {
                                case "date":
                                    // Date and time are taken when the label is formatted, in the
                                    // current culture's short patterns, so the output differs
                                    // between machines with different cultures.
                                    replacement = DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                                    break;
                                case "time":
                                    replacement = DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
                                    break;
                                default:
                                    replacement = string.Empty;
                                    break;
                            }
                            break;
                        case "TR":
                            // TR passes the name exactly as written in the template and looks it
                            // up case-insensitively for this plot.
                            replacement = await _dataConsumer.Extractor.GetTraitValue(new TraitDataKey(name, RepetitiveId.None, new PlotKey(dataPosition.Range, dataPosition.Row)), StringFilterComparison.CaseInsensitive, 0, "");
                            break;
                        default:
                            replacement = string.Empty;
                            break;
                    }
                    // Replaces the prefix+separator+name text only inside the matched ^FD field,
                    // so identical text elsewhere in the label stays; an unknown prefix or field
                    // still erases it.
                    formattedZpl = formattedZpl.Replace(match.Value, match.Value.Replace(prefix + separator + name, replacement));
                }
            }
            // The returned string becomes the working copy for the next pass in FormatLabel.
            return formattedZpl;
        }

        #endregion Private Methods and Data
    }

}
