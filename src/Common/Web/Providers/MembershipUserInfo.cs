/*
 * Holds a membership user together with its stored password, password question, password answer
 * and the format the password is kept in, all set once through the constructor.
 */
using System.Runtime.CompilerServices;
using System.Configuration.Provider;
using System.Data.Common;
using System.Security.Cryptography;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;

namespace Devart.Common.Web.Providers
{
  /// <summary>
  /// The fields are internal and writable, and the constructor copies its arguments as given
  /// without checks, so null values pass through unchanged.
  /// </summary>
  internal class MembershipUserInfo {
    internal System.Web.Security.MembershipUser User;
    internal string Password;
    internal string PasswordQuestion;
    internal string PasswordAnswer;
    internal MembershipPasswordFormat PasswordFormat;

    internal MembershipUserInfo(System.Web.Security.MembershipUser user, string password, string passwordQuestion, string passwordAnswer, MembershipPasswordFormat passwordFormat)
    {
      this.User = user;
      this.Password = password;
      this.PasswordQuestion = passwordQuestion;
      this.PasswordAnswer = passwordAnswer;
      this.PasswordFormat = passwordFormat;
    }
  }
}
