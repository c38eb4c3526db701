/*
 * Checks a user's credentials and changes passwords against the SYS_LOGINUSER table through two
 * POST actions. Each action reads fields from a raw JSON body, looks up the user row by USER_ID
 * and compares the stored GX_PASSWORD with the supplied value by exact string equality. After a
 * match, Login also gathers the user's roles from SYS_USERROLERELATION. Every outcome, caught
 * exceptions included, returns HTTP 200 with a success flag and a message, so callers must read
 * success rather than the status code.
 */
using NorvoRo.Common;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public class AuthController : ApiController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AuthController));

        [HttpPost]
        public IHttpActionResult Login([FromBody] JObject obj)
        {
            try
            {
                // An absent key gives null, and ?? turns it into "", so the empty check below
                // covers both a missing and a blank userId; a missing body makes obj null and the
                // exception lands in the catch.
                var userId = obj["userId"]?.ToString() ?? "";
                var password = obj["password"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(userId))
                    return Ok(new { success = false, message = "用户名不能为空" });

                var db = new DBHelpe();
                // Doubling single quotes keeps the value inside the SQL string literal, and only
                // the first returned row is used below.
                var dt = db.ExecuteTable(@"
                    SELECT S.USER_ID, S.USER_NAME, S.GX_PASSWORD
                    FROM SYS_LOGINUSER S
                    WHERE S.USER_ID = '" + userId.Replace("'", "''") + "'");

                if (dt.Rows.Count == 0)
                    return Ok(new { success = false, message = "用户不存在" });

                var row = dt.Rows[0];
                var dbPassword = row["GX_PASSWORD"].ToStringEx();
                var userName = row["USER_NAME"].ToStringEx();

                // String != is an ordinal, case-sensitive comparison, so "Abc" and "abc" do not
                // match.
                if (dbPassword != password)
                    return Ok(new { success = false, message = "密码错误" });

                // Because of the LEFT JOIN, a relation whose FROLEID matches no role still yields
                // a row, with null role name and number columns.
                var roleDt = db.ExecuteTable(@"
                    SELECT S2.FROLENAME, S2.FROLENUMBER
                    FROM SYS_USERROLERELATION S1
                    LEFT JOIN SYS_USERROLE S2 ON S1.FROLEID = S2.FROLENUMBER
                    WHERE S1.USER_ID = '" + userId.Replace("'", "''") + "'");

                // roleNumbers and roleList are filled in the same loop, so index i of each refers
                // to the same role.
                var roleNumbers = new List<string>();
                var roleList = new List<Dictionary<string, object>>();
                foreach (DataRow roleRow in roleDt.Rows)
                {
                    var roleNumber = roleRow["FROLENUMBER"].ToStringEx();
                    var roleName = roleRow["FROLENAME"].ToStringEx();
                    roleNumbers.Add(roleNumber);
                    roleList.Add(new Dictionary<string, object>
                    {
                        ["roleNumber"] = roleNumber,
                        ["roleName"] = roleName
                    });
                }

                return Ok(new
                {
                    success = true,
                    message = "登录成功",
                    data = new
                    {
                        userId = userId,
                        userName = userName,
                        roles = roleList,
                        roleNumbers = roleNumbers
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("登录异常:", ex);
                // The exception text is also sent back to the client in the message.
                return Ok(new { success = false, message = "登录异常:" + ex.Message });
            }
        }

        /// <summary>
        /// The old password must match the stored one before the update runs, and newPassword is
        /// not checked, so an empty value is written as it stands.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ChangePassword([FromBody] JObject obj)
        {
            try
            {
                var userId = obj["userId"]?.ToString() ?? "";
                var oldPassword = obj["oldPassword"]?.ToString() ?? "";
                var newPassword = obj["newPassword"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(userId))
                    return Ok(new { success = false, message = "用户名不能为空" });

                var db = new DBHelpe();
                var dt = db.ExecuteTable(
                    "SELECT GX_PASSWORD FROM SYS_LOGINUSER WHERE USER_ID = '" + userId.Replace("'", "''") + "'");

                if (dt.Rows.Count == 0)
                    return Ok(new { success = false, message = "用户不存在" });

                var dbPassword = dt.Rows[0]["GX_PASSWORD"].ToStringEx();
                if (dbPassword != oldPassword)
                    return Ok(new { success = false, message = "原密码错误" });

                // The UPDATE targets every row with this USER_ID, and the affected-row count is
                // not checked before success is reported.
                db.ExecuteNonQuery(
                    "UPDATE SYS_LOGINUSER SET GX_PASSWORD = '" + newPassword.Replace("'", "''") + "' WHERE USER_ID = '" + userId.Replace("'", "''") + "'");

                return Ok(new { success = true, message = "密码修改成功" });
            }
            catch (Exception ex)
            {
                Logger.Error("修改密码异常:", ex);
                return Ok(new { success = false, message = "修改密码异常:" + ex.Message });
            }
        }
    }
}
