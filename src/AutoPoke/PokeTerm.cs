/*
 * Models one schedule term identified by plan and term ids, date, day part and channel. Its
 * spotcode-to-entity dictionary must be set, through SetDictionary or the property, before any
 * lookup. Taking an entity records the spotcode and adds to the term's insertion, GRP and budget
 * totals, while peeking reads the entity without changing anything.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System;
using System.Collections.Generic;

namespace CampaignEditor.AutoPoke
{
    public class PokeTerm
    {
        public PokeTerm(int xmpid, int xmptermid, DateOnly dateOnly, int dpid, int chid, int cpspp)
        {
            this.xmpid = xmpid;
            this.xmptermId = xmptermid;
            this.dateOnly = dateOnly;
            this.dpid = dpid;
            this.chid = chid;
            this.cpspp = cpspp;
        }

        public Dictionary<char, PokeEntity> Dictionary { get; set; }
        public int xmpid { get; private set; }
        public int xmptermId { get; private set; }
        public DateOnly dateOnly { get; private set; }
        public int dpid { get; private set; } 
        public int chid { get; private set; }
        public int cpspp { get; private set; }

        public int Insertations { get; private set; }
        public decimal GRP { get; private set; }
        public decimal Budget { get; private set; }
        public List<char> selectedSpotcodes { get; private set; } = new List<char>();
        
        public void SetDictionary(Dictionary<char, PokeEntity> dictionary)
        {
            this.Dictionary = dictionary;
        }

        public PokeEntity GetEntityBySpotcode(char spotcode)
        {
            // Each successful take counts again even when the spotcode was already taken, so the
            // same code can appear several times in selectedSpotcodes. An unknown code changes
            // nothing and returns null.
            if (this.Dictionary.ContainsKey(spotcode))
            {
                selectedSpotcodes.Add(spotcode);
                
                PokeEntity pokeEntity = this.Dictionary[spotcode];
                
                this.Insertations += 1;
                this.GRP += pokeEntity.grp;
                this.Budget += pokeEntity.price;
                
                return pokeEntity;
            } else
            {
                return null;
            }
        }

        public PokeEntity PeekNextEntityBySpotcode(char spotcode)
        {
            // Reads the entity without recording a selection or touching the totals.
            if (this.Dictionary.ContainsKey(spotcode))
            {
                return this.Dictionary[spotcode];
            }
            else
            {
                return null;
            }
        }
    }
}
