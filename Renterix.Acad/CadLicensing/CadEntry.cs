/*
 * Exposes AutoLISP functions that check the active drawing's license and return the result as a
 * list of strings. Each function requires exactly three string arguments, type code 5005, and
 * otherwise returns a fixed INVALID_ARGUMENTS row. The V4 functions give the verifier delegates
 * that read and write the history copy stored in the working database. The V3 function calls a
 * separate verifier without them.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
namespace Renterix.CadLicensing
{
    public sealed class CadEntry
    {
        [LispFunction("RENTERIX-LICENSE-DRAWING-V4")]
        public ResultBuffer GetV4(ResultBuffer arguments) { return GetV4Core(arguments, false); }

        [LispFunction("RENTERIX-LICENSE-DRAWING-LOCAL-V4")]
        public ResultBuffer GetLocalV4(ResultBuffer arguments) { return GetV4Core(arguments, false); }

        [LispFunction("RENTERIX-LICENSE-RENEW-DRAWING-V4")]
        public ResultBuffer RenewV4(ResultBuffer arguments) { return GetV4Core(arguments, true); }

        /// <summary>
        /// Only RenewV4 sets forceOnline.
        /// </summary>
        private static ResultBuffer GetV4Core(ResultBuffer arguments, bool forceOnline)
        {
            var values = arguments == null ? null : arguments.AsArray();
            string[] fields;
            // The V4 error row has nine fields, one more than the V3 error row, so results keep a
            // fixed positional shape.
            if (values == null || values.Length != 3 || values.Any(x => x.TypeCode != 5005)) fields = new[] { "", "INVALID_ARGUMENTS", "0", "0", "", "", "", "", "" };
            else
            {
                var db = HostApplicationServices.WorkingDatabase;
                var document = Application.DocumentManager.GetDocument(db);
                var product = (string)values[0].Value;
                // The lambdas capture db, so history reads and writes go to the database that was
                // working at call time, even if the active drawing changes later.
                fields = SessionVerifierV4.Get(document, product, (string)values[1].Value, (string)values[2].Value, () => DrawingHistory.Read(db, product), blob => DrawingHistory.Write(db, product, blob), forceOnline);
            }
            return new ResultBuffer(fields.Select(x => new TypedValue(5005, x)).ToArray());
        }

        [LispFunction("RENTERIX-LICENSE-DRAWING-V3")]
        public ResultBuffer Get(ResultBuffer arguments)
        {
            var values = arguments == null ? null : arguments.AsArray();
            if (values == null || values.Length != 3 || values.Any(x => x.TypeCode != 5005)) return new ResultBuffer(new[] { "", "INVALID_ARGUMENTS", "0", "0", "", "", "", "" }.Select(x => new TypedValue(5005, x)).ToArray());
            var fields = SessionVerifier.Get(Application.DocumentManager.GetDocument(HostApplicationServices.WorkingDatabase), (string)values[0].Value, (string)values[1].Value, (string)values[2].Value);
            return new ResultBuffer(fields.Select(x => new TypedValue(5005, x)).ToArray());
        }
    }
}
