/*
 * Event payload for an OAuth result holding code, error and state strings, fixed in the
 * constructor and exposed read-only. Any of them may be null; OAuthWindow passes null error and
 * state.
 */
namespace Syncit.View {
    using System;

    public class OAuthResultEventArgs : EventArgs {
        private readonly string _code;
        private readonly string _error;
        private readonly string _state;

        public OAuthResultEventArgs(string code, string error, string state) {
            this._code = code;
            this._error = error;
            this._state = state;
        }

        public string Code {
            get {
                return this._code;
            }
        }

        public string Error {
            get {
                return this._error;
            }
        }
        public string State {
            get {
                return this._state;
            }
        }
    }
}
