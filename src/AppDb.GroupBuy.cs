/*
 * Keeps local records of group-buy campaigns and their invitees in two SQLite tables, created on
 * first use through EnsureGroupBuySchema and guarded by the _gbSchemaReady flag. Both save methods
 * are upserts, keyed by campaign id and by campaign id plus invitee id.
 */
namespace JalvaTec;

using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>
/// 공동구매 로컬 캠페인·초대 기록 저장.
/// </summary>
internal sealed partial class AppDb
{
    private void EnsureGroupBuySchema(SqliteConnection db)
    {
        // The flag is set only after ExecuteSchema returns, so a failed creation is retried on the
        // next call. The command object only carries the SQL text.
        if (_gbSchemaReady) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"create table if not exists gb_local_campaigns (
    campaign_id text primary key,
    title text not null default '',
    delivery_date text not null default '',
    converted_at text not null default '',
    created_at text not null default current_timestamp
);
create table if not exists gb_local_invitees (
    campaign_id text not null,
    invitee_id text not null,
    partner_id integer not null default 0,
    partner_name text not null default '',
    kind text not null default '',
    link text not null default '',
    pin text not null default '',
    created_at text not null default current_timestamp,
    primary key(campaign_id, invitee_id)
);";
        ExecuteSchema(db, cmd.CommandText);
        _gbSchemaReady = true;
    }

    public void SaveGroupBuyLocal(string campaignId, string title, DateTime deliveryDate)
    {
        using var db = Open();
        EnsureGroupBuySchema(db);
        // converted_at and created_at are never written here, so re-saving a campaign keeps them.
        using var cmd = db.CreateCommand();
        // 충돌 시 title·delivery_date 만 갱신
        cmd.CommandText = @"insert into gb_local_campaigns(campaign_id, title, delivery_date) values(@id, @title, @date)
on conflict(campaign_id) do update set title=excluded.title, delivery_date=excluded.delivery_date";
        AddParam(cmd, "@id", campaignId);
        AddParam(cmd, "@title", title);
        AddParam(cmd, "@date", deliveryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public void SaveGroupBuyInvitee(GbLocalInvitee inv)
    {
        using var db = Open();
        EnsureGroupBuySchema(db);
        // Example: an invitee saved with a link and then re-saved with an empty link keeps the
        // first link, while partner_id, partner_name and kind always take the new values. An empty
        // string therefore cannot clear a link or PIN.
        using var cmd = db.CreateCommand();
        // 링크/PIN 은 값이 들어온 경우에만 덮어씀
        cmd.CommandText = @"insert into gb_local_invitees(campaign_id, invitee_id, partner_id, partner_name, kind, link, pin)
values(@c, @i, @p, @n, @k, @l, @pin)
on conflict(campaign_id, invitee_id) do update set partner_id=excluded.partner_id, partner_name=excluded.partner_name,
    kind=excluded.kind,
    link=case when excluded.link <> '' then excluded.link else gb_local_invitees.link end,
    pin=case when excluded.pin <> '' then excluded.pin else gb_local_invitees.pin end";
        AddParam(cmd, "@c", inv.CampaignId);
        AddParam(cmd, "@i", inv.InviteeId);
        AddParam(cmd, "@p", inv.PartnerId);
        AddParam(cmd, "@n", inv.PartnerName);
        AddParam(cmd, "@k", inv.Kind);
        AddParam(cmd, "@l", inv.Link);
        AddParam(cmd, "@pin", inv.Pin);
        cmd.ExecuteNonQuery();
    }
}
