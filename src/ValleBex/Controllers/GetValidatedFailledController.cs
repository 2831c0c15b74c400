/*
 * Returns a copy of PassList.lstValidatedPassDataFailed taken under PassList.LockObject; the id
 * argument is never read.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ValleBex.SqlLiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValleBex.Controllers
{
    [ApiController]
    public class GetValidatedFailledController : ControllerBase
    {
        [Route("GetValidatedFailledData")]
        public IActionResult GetValidatedFailledData(string id)
        {
            IList<string> passDatas_ = new List<string>();

            
            // Any exception is swallowed, so the caller then receives 200 with an empty list.
            try
            {
                lock (PassList.LockObject) passDatas_ = PassList.lstValidatedPassDataFailed.ToList();
            }
            catch (Exception Ex) { }
            
            return Ok(passDatas_);
        }

      
    }
}
