/*
 * Maps principals to the ArcPrincipal table, with PrincipalPId as the key and indexes on Id and
 * PrincipalType. Login name, title and a hidden-in-UI flag are stored alongside.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcPrincipal")]
    public class ArcPrincipal
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int PrincipalPId { get; set; }

        [Index]
        [Column(Order = 1)]
        public int Id { get; set; }

        public bool IsHiddenInUI { get; set; }

        public string LoginName { get; set; }

        public string Title { get; set; }

        [Index]
        [Column(Order = 2)]
        public int PrincipalType { get; set; }
    }
}
