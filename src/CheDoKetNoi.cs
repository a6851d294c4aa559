/*
 * Declares a two-member enum whose members carry explicit values 0 and 1.
 */
namespace PelviDex;

public enum CheDoKetNoi
{
    DieuKhien = 0,
    TruyenFile = 1,
}
