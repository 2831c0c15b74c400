/*
 * Returns validated passes to a plaza and marks each returned pass as synced to it by appending
 * the plaza ID to SychPlazaID. All of this runs under PassList.LockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using ValleBex.SqlLiteDB;
using Microsoft.AspNetCore.Mvc;

namespace ValleBex.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class GetValidatedPassController : ControllerBase
    {
        public IActionResult GetAllValidatedPassData(string id)
        {
            IList<PassData> passDatas = new List<PassData>();
            try
            {
                string[] da = id.Split(',');
                // The id must be exactly "F,P". Any other shape returns 200 with an empty list,
                // and a null id makes Split throw, which gives 400.
                if (da.Length.Equals(2))
                {
                    // A first part other than "0" returns every pass whose PlazaID differs from P,
                    // whether or not it was already synced.
                    if (!da[0].Equals("0"))
                    {
                        lock (PassList.LockObject) passDatas = PassList.lstValidatedPassData.Where(p =>
                       !p.PlazaID.ToString().Equals(da[1])).ToList();
                    }
                    else
                    {
                        // Wrapping in commas matches whole entries only: SychPlazaID "3,5,"
                        // becomes ",3,5,", which contains ",5," but not ",15,".
                        lock (PassList.LockObject) passDatas = PassList.lstValidatedPassData.Where(p =>
                       !("," + p.SychPlazaID).Contains("," + da[1] + ",")).ToList();
                    }

                    if (passDatas.Count() > 0)
                    {
                        var scd = from x in PassList.lstValidatedPassData join y in passDatas
                                  on x.BarcodeData equals y.BarcodeData select new { x, y };
                        lock (PassList.LockObject) foreach (var s in scd)
                        {
                            if (!("," + s.x.SychPlazaID).Contains("," + da[1] + ","))
                                s.x.SychPlazaID += String.Format("{0},", da[1]);
                        }
                    }
                    else
                        return NotFound();
                }
            }
            catch (Exception ex) { return BadRequest(ex.Message); }
            return Ok(passDatas);
        }
    }
}
