/*
 * Serves as the base for transactions whose response carries an ordered list of account IDs, and
 * turns that list into the user's SAM name, optional UPN, user SID and group SIDs. Both
 * constructors set UserGroupSIDs to an empty list so the parser can append to it directly.
 * fetchUserIdentityInformation requires a SAM ID first, an optional UPN second, then the user SID,
 * followed only by further SIDs, which become the groups. Any other layout throws
 * WireException("BadCharlotteSyntax").
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.NFuseProtocol;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    public abstract class UserGroupsTransaction : NFuseProtocolTransaction
    {
        /// <summary>
        /// Both constructors end in the same initialisation, so UserGroupSIDs is never null
        /// whichever base constructor is used.
        /// </summary>
        protected UserGroupsTransaction(IOConfig ioConfig, MPSService mpsService) : base(ioConfig, mpsService)
        {
            InitializeProperties();
        }

        protected UserGroupsTransaction(IOConfig ioConfig, string transport, string obrotroServer, int obrotroServerTcpPort, string proxyServer, int proxyServerTcpPort, string scopeGuid, string serviceUrl, bool xmlValidationEnabled, string xmlValidationSecret)
            : base(ioConfig, transport, obrotroServer, obrotroServerTcpPort, proxyServer, proxyServerTcpPort, scopeGuid, serviceUrl, xmlValidationEnabled, xmlValidationSecret)
        {
            InitializeProperties();
        }

        private void InitializeProperties()
        {
            // Because this list is created only once, a second parse on the same object appends
            // more group SIDs to it.
            UserGroupSIDs = new List<string>();
        }

        /// <summary>
        /// The "desiredInfo" value. Must be properly set before calling transact().
        /// </summary>
        public string DesiredInfo { protected get; set; }

        /// <summary>
        /// These outputs are filled only by fetchUserIdentityInformation; UserNameUPN stays null
        /// when the response has no UPN.
        /// </summary>
        public string UserNameSAM { get; protected set; }
        public string UserNameUPN { get; protected set; }
        public string UserSID { get; protected set; }
        public List<string> UserGroupSIDs { get; protected set; }

       /// <summary>
       /// Worked case: [SAM "a", UPN "b", SID "s1", SID "g1"] gives SAM "a", UPN "b", UserSID "s1"
       /// and groups ["g1"]. [SAM, SID] is also valid and leaves UPN null. [SAM, UPN] throws,
       /// because no SID follows the UPN.
       /// </summary>
       protected void fetchUserIdentityInformation(TID[] respIDs)
        {
            // no UserIdentityInfoID found in response
            if (respIDs == null || respIDs.Length < 2)
                throw new WireException("BadCharlotteSyntax");

            Predicate<TID> isTypeUserSID = (TID responseId) =>
            {
                return responseId.type == com.obrotro.wing.types.AccountInfoType.SID.Type;
            };

            Predicate<TID> isTypeSAM = (TID responseId) =>
            {
                return responseId.type == com.obrotro.wing.types.AccountInfoType.SAM.Type;
            };

            Predicate<TID> isTypeUPN = (TID responseId) =>
            {
                return responseId.type == com.obrotro.wing.types.AccountInfoType.UPN.Type;
            };

            // The first ID must be the SAM name; the length check above guarantees that indexes 0
            // and 1 exist.
            if (!isTypeSAM(respIDs[0]))
            {
                throw new WireException("BadCharlotteSyntax");
            }
            
            UserNameSAM = respIDs[0].ID;

            int i;
            // i marks where the user SID must sit: index 2 after a UPN, otherwise index 1.
            if (isTypeUPN(respIDs[1]))
            {
                UserNameUPN = respIDs[1].ID;
                i = 2;
            }
            else
            {
                i = 1;
            }
            
            // The bounds check matters only in the UPN case, where a two-element list has no index
            // 2.
            if (respIDs.Length <= i || !isTypeUserSID(respIDs[i]))
            {
                throw new WireException("BadCharlotteSyntax");
            }
            
            UserSID = respIDs[i].ID;
            
            // Every remaining ID must be a SID. A non-SID entry throws, but any groups already
            // added stay in UserGroupSIDs.
            for (i++; i < respIDs.Length; i++)
            {
                if (!isTypeUserSID(respIDs[i]))
                {
                    throw new WireException("BadCharlotteSyntax");
                }

                UserGroupSIDs.Add(respIDs[i].ID);
            }
        }
    }
}
