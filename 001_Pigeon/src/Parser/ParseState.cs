/*
 * Stages of HttpParser; the parser stops stepping in Error or Done.
 */
namespace Pigeon.Parser {
	enum ParseState {
		Request,
		Headers,
		Error,
		Body,
		Done
	}
}
