/*
 * Links a Rewired player index to the random Guid it got on joining.
 */
using System;

public class PlayerMap
{
    public int RewiredPlayerId { get; set; }
    public Guid RandomId { get; set; }
}
