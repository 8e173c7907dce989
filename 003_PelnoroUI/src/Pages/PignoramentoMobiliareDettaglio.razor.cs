/*
 * Authorized page routed both with and without an integer Oid segment, also reading fascicoloOid
 * from the query string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Pelnoro.UI.Pages;

[Authorize]
[Route("/pignoramenti-mobiliari/nuova")]
[Route("/pignoramenti-mobiliari/{Oid:int}")]
public partial class PignoramentoMobiliareDettaglio : ComponentBase
{
    [Parameter] public int Oid { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "fascicoloOid")] public int FascicoloOid { get; set; }
}
