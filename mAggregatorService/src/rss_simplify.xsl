<?xml version="1.0" encoding="utf-8"?>
<!-- Turns RSS 2.0 (and 0.9x), RSS 1.0 (RDF) and Atom into the one shape Feed.ParseFeed reads:
     /rss/channel with title, description, image/url, image/link and items with title, link,
     description and pubDate. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#"
    xmlns:rss1="http://purl.org/rss/1.0/"
    xmlns:atom="http://www.w3.org/2005/Atom"
    xmlns:dc="http://purl.org/dc/elements/1.1/"
    exclude-result-prefixes="rdf rss1 atom dc">
  <xsl:output method="xml" encoding="utf-8" indent="no" />

  <xsl:template match="/">
    <rss>
      <channel>
        <xsl:apply-templates select="rss/channel | rdf:RDF | atom:feed" />
      </channel>
    </rss>
  </xsl:template>

  <!-- RSS 2.0 -->
  <xsl:template match="channel">
    <title><xsl:value-of select="title" /></title>
    <description><xsl:value-of select="description" /></description>
    <image>
      <url><xsl:value-of select="image/url" /></url>
      <link><xsl:value-of select="image/link" /></link>
    </image>
    <xsl:for-each select="item">
      <item>
        <title><xsl:value-of select="title" /></title>
        <link><xsl:value-of select="link" /></link>
        <description><xsl:value-of select="description" /></description>
        <pubDate><xsl:value-of select="(pubDate | dc:date)[1]" /></pubDate>
      </item>
    </xsl:for-each>
  </xsl:template>

  <!-- RSS 1.0 -->
  <xsl:template match="rdf:RDF">
    <title><xsl:value-of select="rss1:channel/rss1:title" /></title>
    <description><xsl:value-of select="rss1:channel/rss1:description" /></description>
    <image>
      <url><xsl:value-of select="rss1:image/rss1:url" /></url>
      <link><xsl:value-of select="rss1:image/rss1:link" /></link>
    </image>
    <xsl:for-each select="rss1:item">
      <item>
        <title><xsl:value-of select="rss1:title" /></title>
        <link><xsl:value-of select="rss1:link" /></link>
        <description><xsl:value-of select="rss1:description" /></description>
        <pubDate><xsl:value-of select="dc:date" /></pubDate>
      </item>
    </xsl:for-each>
  </xsl:template>

  <!-- Atom -->
  <xsl:template match="atom:feed">
    <title><xsl:value-of select="atom:title" /></title>
    <description><xsl:value-of select="atom:subtitle" /></description>
    <image>
      <url><xsl:value-of select="(atom:logo | atom:icon)[1]" /></url>
      <link><xsl:value-of select="atom:link[not(@rel) or @rel = 'alternate'][1]/@href" /></link>
    </image>
    <xsl:for-each select="atom:entry">
      <item>
        <title><xsl:value-of select="atom:title" /></title>
        <link><xsl:value-of select="atom:link[not(@rel) or @rel = 'alternate'][1]/@href" /></link>
        <description><xsl:value-of select="(atom:summary | atom:content)[1]" /></description>
        <pubDate><xsl:value-of select="(atom:published | atom:updated)[1]" /></pubDate>
      </item>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
