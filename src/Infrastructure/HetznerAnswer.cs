/*
 * Holds an answer's numeric status together with its raw text.
 */
namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

internal sealed record HetznerAnswer(int Status, string Text);
