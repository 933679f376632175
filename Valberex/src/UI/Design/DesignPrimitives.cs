/*
 * Declares enum vocabularies that design code uses to choose a style: text roles, button variants,
 * panel kinds and bar kinds.
 */
using System;
using Godot;

namespace Valberex.UI.Design;

public enum TextRole { Display, Heading, Section, Body, Secondary, Metadata, Button, Caption, CombatNumber }
public enum ButtonVariant { Primary, Secondary, Ghost, Choice, Elemental, Locked, Danger, CompactIcon, LargeCta }
public enum PanelKind { Standard, Hero, Modal, Dialogue, Tooltip, CardDetail, BattleHud, Reward, Status }
public enum BarKind { Health, Magic, EnemyHealth, Progress, Bond, Chain, Experience }
