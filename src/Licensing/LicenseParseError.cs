/*
 * Lists the reasons parsing a stored license can fail.
 */
namespace Daltarel.Core.Licensing;

public enum LicenseParseError { NotFound, Malformed, BadSignature, BadPayload, WrongProduct }
