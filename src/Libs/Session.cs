using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// The signed-in account, as LoginForm signs it in and AdminWindow fills in its staff level.
    /// Current is never null, so callers read it without a check. Readers on pool threads see one
    /// whole snapshot, because every change publishes a new State.
    /// </summary>
    public sealed class Session
    {
        public static Session Current { get; } = new Session();

        private sealed class State
        {
            public Guid AccountId;
            public string UserId, Nickname, Email, Token, StaffLevelName;
            public int CashBalance;
            public byte Privilege;
            public bool GameLinked, LoggedIn, StaffPermsKnown;
            public DateTime TokenExpiresAt;
            public HashSet<string> Perms = new HashSet<string>(StringComparer.Ordinal);
            public State Copy() { var s = (State)MemberwiseClone(); s.Perms = new HashSet<string>(Perms, StringComparer.Ordinal); return s; }
        }

        private volatile State _state = new State();
        private readonly object _gate = new object();

        public Guid AccountId => _state.AccountId;
        public string UserId => _state.UserId;
        public string Nickname => _state.Nickname;
        public string Email => _state.Email;
        public int CashBalance => _state.CashBalance;
        public byte Privilege => _state.Privilege;
        public bool GameLinked => _state.GameLinked;
        public string Token => _state.Token;
        public DateTime TokenExpiresAt => _state.TokenExpiresAt;
        public bool IsLoggedIn => _state.LoggedIn;

        /// <summary>Any staff level at all; 5 and above is full admin (the staff ladder's top).</summary>
        public bool IsStaff => IsLoggedIn && Privilege > 0;
        public bool IsAdmin => IsLoggedIn && Privilege >= 5;

        public string StaffLevelName => _state.StaffLevelName;
        public bool StaffPermsKnown => _state.StaffPermsKnown;

        /// <summary>
        /// Until /admin/staff/me has answered, only the privilege is known, so admins may do
        /// everything and nobody else anything.
        /// </summary>
        public bool Can(string perm)
        {
            var s = _state;
            return s.StaffPermsKnown ? perm != null && s.Perms.Contains(perm) : IsAdmin;
        }

        /// <summary>
        /// The game user no, the Discord link and the VM approval come with the login's account
        /// but nothing reads them from the session, so they aren't kept.
        /// </summary>
        public void SignIn(Guid accountId, string userId, string nickname, string email, int cashBalance,
                           byte privilege, bool gameLinked, int? gameUserNo, bool discordLinked,
                           string token, DateTime tokenExpiresAt, bool vmApproved)
        {
            lock (_gate)
                _state = new State
                {
                    AccountId = accountId, UserId = userId, Nickname = nickname, Email = email,
                    CashBalance = cashBalance, Privilege = privilege, GameLinked = gameLinked,
                    Token = token, TokenExpiresAt = tokenExpiresAt, LoggedIn = true,
                };
            // A fresh login, so a later expiry is reported again.
            ApiHandler.ResetSessionExpiredLatch();
        }

        public void SignOut()
        {
            lock (_gate) _state = new State();
        }

        public void SetStaff(byte level, string levelName, IEnumerable<string> perms)
        {
            lock (_gate)
            {
                var s = _state.Copy();
                s.Privilege = level;
                s.StaffLevelName = levelName;
                s.Perms = new HashSet<string>(perms ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
                s.StaffPermsKnown = true;
                _state = s;
            }
        }

        public void UpdateBalance(int balance)
        {
            lock (_gate)
            {
                var s = _state.Copy();
                s.CashBalance = balance;
                _state = s;
            }
        }
    }
}
